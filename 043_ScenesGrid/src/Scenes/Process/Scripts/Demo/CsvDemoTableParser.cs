using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo;

/// <summary>
/// Parses the operator's side-table CSV into a bounded inert <see cref="DemoTable"/>.
///
/// The format is deliberately small: an optional first line <c># title</c>, then one comma-separated header row,
/// then one line per row. Fields may be wrapped in double quotes (a quoted field may contain commas; a doubled quote inside is a
/// literal quote). A line that fails to close its quotes is taken up to its end. A leading BOM is ignored. This is not a general
/// CSV engine: there is no sniffing, no type inference, no other delimiter.
/// </summary>
public sealed class CsvDemoTableParser: IDemoTableParser
{
    /// <summary>
    /// Cleans tokens so they display safely.
    /// </summary>
    private readonly DemoCellText _text;

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvDemoTableParser"/> class.
    /// </summary>
    /// <param name="text">The cleaner applied to every displayed token.</param>
    public CsvDemoTableParser(DemoCellText text)
    {
        _text = text;
    }

    /// <inheritdoc />
    public DemoTable Parse(TextReader reader, string fallbackTitle, DemoTableLimits limits)
    {
        // Oversized input is cut down and counted rather than failing; only a file with no header
        // row returns Failed.
        List<string> warnings = new List<string>();
        string title = _text.Clean(fallbackTitle, limits.MaxTitleChars);
        bool titled = false;
        List<string> headers = null;
        List<IReadOnlyList<string>> rows = new List<IReadOnlyList<string>>();
        int padded = 0;
        int trimmed = 0;
        int unclosed = 0;
        int overflow = 0;

        string raw;
        while ((raw = reader.ReadLine()) != null)
        {
            // A BOM is stripped on every line, not just the first, so a concatenated file still
            // parses.
            string line = raw.TrimStart('\uFEFF');

            if (line.Trim().Length == 0)
            {
                continue;
            }

            // a commented line before the header is the title. A '#' after the header is just a row.
            if (headers == null && line.TrimStart().StartsWith("#"))
            {
                // Only the first comment line before the header sets the title; later comment
                // lines before the header are skipped, and after the header this branch is not
                // taken.
                if (!titled && headers == null)
                {
                    title = _text.Clean(line.TrimStart().Substring(1).TrimEnd().TrimEnd(','), limits.MaxTitleChars);
                }

                titled = true;
                continue;
            }

            // An unclosed quote is counted but the line is still used, its last field running to
            // the end of the line.
            List<string> fields = SplitLine(line, out bool closed);
            if (!closed)
            {
                unclosed++;
            }

            if (headers == null)
            {
                if (!titled)
                {
                    warnings.Add("No '# title' line; using the file name as the title.");
                }

                // Marking the table as titled here keeps later '#' lines from replacing the title.
                titled = true;

                if (fields.Count > limits.MaxColumns)
                {
                    warnings.Add($"{fields.Count} columns; only the first {limits.MaxColumns} are shown.");
                    // The header is cut to MaxColumns, and every row is then padded or trimmed to
                    // the header count, so every row has exactly one cell per header.
                    fields.RemoveRange(limits.MaxColumns, fields.Count - limits.MaxColumns);
                }

                headers = Clean(fields, limits);
                continue;
            }

            // Rows past the limit are still split, so unclosed-quote counts include them, but they
            // are only counted as overflow.
            if (rows.Count >= limits.MaxDataRows)
            {
                overflow++;
                continue;
            }

            if (fields.Count < headers.Count)
            {
                padded++;
                while (fields.Count < headers.Count)
                {
                    fields.Add(string.Empty);
                }
            }
            else if (fields.Count > headers.Count)
            {
                trimmed++;
                fields.RemoveRange(headers.Count, fields.Count - headers.Count);
            }

            rows.Add(Clean(fields, limits));
        }

        if (headers == null)
        {
            return DemoTable.Empty(title, DemoTableStatus.Failed, "No header row.", warnings);
        }

        if (padded > 0)
        {
            warnings.Add($"{padded} row(s) had fewer cells than the header and were padded.");
        }

        if (trimmed > 0)
        {
            warnings.Add($"{trimmed} row(s) had more cells than the header; the extra cells were dropped.");
        }

        if (unclosed > 0)
        {
            warnings.Add($"{unclosed} line(s) had an unclosed quote; read to the end of the line.");
        }

        if (overflow > 0)
        {
            warnings.Add($"{overflow} row(s) past the first {limits.MaxDataRows} were dropped.");
        }

        return new DemoTable(title, headers, rows, DemoTableStatus.Loaded, null, warnings);
    }

    /// <summary>
    /// Cleans every field for display.
    /// </summary>
    /// <param name="fields">Raw fields for one row.</param>
    /// <param name="limits">Cell limits.</param>
    /// <returns>Display-safe fields.</returns>
    private List<string> Clean(List<string> fields, DemoTableLimits limits)
    {
        List<string> cleaned = new List<string>(fields.Count);
        foreach (string field in fields)
        {
            cleaned.Add(_text.Clean(field, limits.MaxCellChars));
        }

        return cleaned;
    }

    /// <summary>
    /// Splits one line into fields, honouring double-quoted fields with embedded commas and doubled-quote escapes. A field that
    /// opens a quote which never closes runs to the end of the line.
    /// </summary>
    /// <param name="line">One CSV line.</param>
    /// <param name="closed">Set false when a quoted field never closed.</param>
    /// <returns>The line's fields in order.</returns>
    private static List<string> SplitLine(string line, out bool closed)
    {
        List<string> fields = new List<string>();
        StringBuilder current = new StringBuilder();
        bool quoted = false;
        closed = true;

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }
            }
            else if (ch == '"' && current.Length == 0)
            {
                // A quote opens a quoted field only at the start of a field; a quote mid-field is
                // kept as a literal character.
                quoted = true;
            }
            else if (ch == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        if (quoted)
        {
            closed = false;
        }

        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a trailing empty field.
        fields.Add(current.ToString());
        return fields;
    }
}
