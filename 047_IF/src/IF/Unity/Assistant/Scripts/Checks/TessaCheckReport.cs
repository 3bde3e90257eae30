/*
 * Turns a list of check results into a one-line summary and a Markdown log, with no state kept
 * between calls. The highest run number decides the path: with one run per check, each result gets
 * its own table row and detail section, and with more runs, results are grouped by check id and
 * scored across their runs. ToMarkdown writes a title, the summary, an optional note and a facts
 * table, then hands off to the single-run table or to AppendRepeated. Both paths write per-run
 * detail through AppendRun, and the small helpers escape, flatten, shorten and quote text before
 * it lands in Markdown.
 */
using System;
using System.Linq;
using System.Text;

namespace IF.Unity.Assistant.Scripts.Checks
{
    using Environment = System.Environment;

    /// <summary>
    /// Turns check results into a one-line summary and a Markdown log. Run once,
    /// each check is pass, fail or skip. Run more than once, the results are
    /// grouped per check across its runs.
    /// </summary>
    public static class TessaCheckReport
    {
        /// <summary>Characters of a reply kept per turn in the written report.</summary>
        private const int AnswerLimit = 1200;

        /// <summary>Characters of tool arguments kept per call in the written report.</summary>
        private const int ArgsLimit = 300;

        /// <summary>Characters of the tool's answer kept per call in the written report.</summary>
        private const int ResultLimit = 600;

        /// <summary>One line for the shell and the toast.</summary>
        public static string Summary(System.Collections.Generic.IReadOnlyList<TessaCheckResult> results)
        {
            // Runs gives the highest Run number, or 1 for an empty list, so results numbered 1 to
            // 3 take the repeated summary and an empty list falls through to "0 of 0 passed."
            if (Runs(results) > 1)
            {
                return RepeatSummary(results);
            }

            var passed = results.Count(r => r.Outcome == TessaCheckOutcome.Passed);
            var failed = results.Count(r => r.Outcome == TessaCheckOutcome.Failed);
            var skipped = results.Count(r => r.Outcome == TessaCheckOutcome.Skipped);
            // Skipped checks are left out of the denominator: 4 passed, 1 failed and 2 skipped
            // read as "4 of 5 passed, 2 skipped (...)".
            var scored = passed + failed;

            var line = $"Tessa checks: {passed} of {scored} passed";
            if (skipped > 0)
            {
                line += $", {skipped} skipped (stand on a service platform to run them)";
            }

            return line + ".";
        }

        /// <summary>
        /// Markdown for the long log: who answered what, and which check said no
        /// and why. Turns, answers and tool arguments are echoed.
        /// </summary>
        /// <param name="note">
        /// Something about the corpus that the per-check outcomes do not say,
        /// printed in bold above the table.
        /// </param>
        public static string ToMarkdown(
            System.Collections.Generic.IReadOnlyList<TessaCheckResult> results,
            System.Collections.Generic.IReadOnlyDictionary<string, string> facts,
            DateTime startedUtc,
            string note = null)
        {
            var sb = new StringBuilder();
            // The time is printed as given and labelled UTC, so the caller has to pass a UTC
            // value.
            sb.AppendLine($"# Tessa checks, {startedUtc:yyyy-MM-dd HH:mm} UTC");
            sb.AppendLine();
            sb.AppendLine(Summary(results));
            sb.AppendLine();

            // A note that is null or only whitespace adds nothing; any other note is trimmed and
            // set in bold.
            if (!string.IsNullOrWhiteSpace(note))
            {
                sb.AppendLine("**" + note.Trim() + "**");
                sb.AppendLine();
            }

            if (facts != null && facts.Count > 0)
            {
                sb.AppendLine("| Fact | Value |");
                sb.AppendLine("|---|---|");
                foreach (var f in facts)
                {
                    // Cell escapes pipes and flattens line breaks, so a key or value cannot split
                    // or break a table row.
                    sb.AppendLine($"| {Cell(f.Key)} | {Cell(f.Value)} |");
                }

                sb.AppendLine();
            }

            // Repeated results get their own table and detail, and the early return keeps the
            // single-run table below from also being written.
            if (Runs(results) > 1)
            {
                AppendRepeated(sb, results);
                return sb.ToString();
            }

            sb.AppendLine("| Check | Result | Skill took a turn | Tools called | Why it failed |");
            sb.AppendLine("|---|---|---|---|---|");
            foreach (var r in results)
            {
                // The agent is shown where one did the work, otherwise the skill; unlike the tools
                // column, repeated names here are not removed.
                var routed = r.Record.Routes.Count == 0
                    ? "no"
                    : string.Join(", ", r.Record.Routes.Select(x => string.IsNullOrEmpty(x.AgentId) ? x.SkillId : x.AgentId));
                // Distinct collapses repeated calls, so calls to a, a and b read "a, b".
                var tools = r.Record.ToolCalls.Count == 0
                    ? "none"
                    : string.Join(", ", r.Record.ToolCalls.Select(c => c.Name).Distinct());

                sb.AppendLine($"| {Cell(r.Check.Id)} | {Word(r.Outcome)} | {Cell(routed)} | {Cell(tools)} | {Cell(string.Join(" ", r.Reasons))} |");
            }

            sb.AppendLine();
            sb.AppendLine("## Detail");
            foreach (var r in results)
            {
                sb.AppendLine();
                sb.AppendLine($"### {r.Check.Id}: {Word(r.Outcome)}");
                sb.AppendLine();
                sb.AppendLine("*" + r.Check.Why + "*");
                sb.AppendLine();
                AppendRun(sb, r);
            }

            return sb.ToString();
        }

        /// <summary>One run's turns, routes, tool calls and answers, plus why it failed when it did.</summary>
        private static void AppendRun(StringBuilder sb, TessaCheckResult r)
        {
            // The platform line is written only when the run recorded one.
            if (!string.IsNullOrEmpty(r.Record.Service))
            {
                sb.AppendLine("Standing on: `" + r.Record.Service + "`. ");
            }

            sb.AppendLine($"Took {r.Record.Seconds:0.0} s.");
            sb.AppendLine();

            // Turns are numbered from 1 and matched against the Turn of each route and tool call,
            // so those must carry 1-based turn numbers to show under the right turn.
            for (var i = 0; i < r.Record.TurnsSent.Count; i++)
            {
                var turn = i + 1;
                sb.AppendLine($"**Turn {turn}, user:** {r.Record.TurnsSent[i]}");
                sb.AppendLine();

                foreach (var route in r.Record.Routes.Where(x => x.Turn == turn))
                {
                    sb.AppendLine("- Routed: `" + route.Line + "`");
                }

                foreach (var call in r.Record.ToolCalls.Where(c => c.Turn == turn))
                {
                    sb.AppendLine("- Tool `" + call.Name + "` `" + Trim(call.Arguments, ArgsLimit) + "`");
                    // A result line appears only when the tool returned text; OneLine is reached
                    // only past this check, so it never sees null.
                    if (!string.IsNullOrEmpty(call.Result))
                    {
                        // Line breaks flattened: the tool's answer is often a
                        // long multi-line block.
                        sb.AppendLine("  - result: " + Trim(OneLine(call.Result), ResultLimit));
                    }
                }

                // Answers can be shorter than TurnsSent when a turn gave no reply; those turns
                // print "(none)" rather than an empty quote.
                var reply = i < r.Record.Answers.Count ? r.Record.Answers[i] : null;
                sb.AppendLine();
                sb.AppendLine($"**Turn {turn}, answer:**");
                sb.AppendLine();
                // Trimming before quoting puts the length note on the last quoted line.
                sb.AppendLine(reply == null ? "> (none)" : Quote(Trim(reply, AnswerLimit)));
                sb.AppendLine();
            }

            if (r.Reasons.Count > 0)
            {
                // A skipped run's reasons are headed "Skipped because:", and those of any other
                // outcome "Failed because:".
                sb.AppendLine(r.Outcome == TessaCheckOutcome.Skipped ? "Skipped because:" : "Failed because:");
                foreach (var reason in r.Reasons)
                {
                    sb.AppendLine("- " + reason);
                }
            }
        }

        /// <summary>Runs per check: the highest run number recorded, or 1 when there are no results.</summary>
        private static int Runs(System.Collections.Generic.IReadOnlyList<TessaCheckResult> results)
        {
            return (results == null || results.Count == 0) ? 1 : results.Max(r => r.Run);
        }

        private static System.Collections.Generic.IEnumerable<System.Linq.IGrouping<string, TessaCheckResult>> ByCheck(
            System.Collections.Generic.IReadOnlyList<TessaCheckResult> results)
        {
            // GroupBy keeps ids in order of first appearance, and each group keeps its results in
            // input order, which sets the row and detail order.
            return results.GroupBy(r => r.Check.Id);
        }

        private static string RepeatSummary(System.Collections.Generic.IReadOnlyList<TessaCheckResult> results)
        {
            // Skipped and incomplete runs are left out of every count and rate below, except the
            // incomplete tally itself.
            var scored = results.Where(r => r.Outcome != TessaCheckOutcome.Skipped && !r.Incomplete).ToList();
            var runsPassed = scored.Count(r => r.Outcome == TessaCheckOutcome.Passed);
            var incomplete = results.Count(r => r.Incomplete);

            var byOutcome = ByCheck(scored);
            // Each check is graded only on its scored runs: all passing counts as passed every
            // run, none passing as never, and anything between as flipped. A check with no scored
            // runs has no group here, so it falls in none of the three.
            var stable = byOutcome.Count(g => g.All(r => r.Outcome == TessaCheckOutcome.Passed));
            var never = byOutcome.Count(g => g.All(r => r.Outcome != TessaCheckOutcome.Passed));

            // This counts over all results, so a check is listed as skipped only when every one of
            // its runs was skipped.
            var skippedChecks = ByCheck(results).Count(g => g.All(r => r.Outcome == TessaCheckOutcome.Skipped));

            // Math.Round rounds halves to even by default, so 7 of 9 gives 78%, and 1 of 8 (12.5)
            // gives 12%.
            var rate = scored.Count == 0 ? 0 : (int)Math.Round(100.0 * runsPassed / scored.Count);

            var line = $"Tessa checks, {Runs(results)} runs each: {runsPassed} of {scored.Count} runs passed ({rate}%). "
                + $"{stable} checks passed every run, {never} never, {byOutcome.Count() - stable - never} flipped";

            if (incomplete > 0)
            {
                line += $"; {incomplete} runs did not complete and are not counted";
            }

            if (skippedChecks > 0)
            {
                line += $"; {skippedChecks} skipped (stand on a service platform to run them)";
            }

            return line + ".";
        }

        private static void AppendRepeated(StringBuilder sb, System.Collections.Generic.IReadOnlyList<TessaCheckResult> results)
        {
            sb.AppendLine("| Check | Passed | Skill took a turn | Tools called, per run | Why it failed (runs) |");
            sb.AppendLine("|---|---|---|---|---|");

            foreach (var group in ByCheck(results))
            {
                var runs = group.ToList();

                // Each run's distinct tools appear in run order, separated by " / ", e.g. "none /
                // a, b".
                var tools = string.Join(
                    " / ",
                    runs.Select(r => r.Record.ToolCalls.Count == 0 ? "none" : string.Join(", ", r.Record.ToolCalls.Select(c => c.Name).Distinct())));

                var routes = runs.Where(r => r.Record.Routes.Count > 0).ToList();
                // This counts runs that had any route, e.g. "2 of 3: x", followed by the distinct
                // skill or agent names across those runs.
                var rested = routes.Count == 0
                    ? "no"
                    : $"{routes.Count} of {runs.Count}: " + string.Join(
                        ", ",
                        routes.SelectMany(r => r.Record.Routes).Select(x => string.IsNullOrEmpty(x.AgentId) ? x.SkillId : x.AgentId).Distinct());

                // Reasons from every run that did not pass are tallied by exact text, so a reason
                // seen in two runs reads "(2) reason" when there is more than one run.
                var why = string.Join(" ", runs.Where(r => r.Outcome != TessaCheckOutcome.Passed).SelectMany(r => r.Reasons)
                    .GroupBy(x => x)
                    .Select(x => runs.Count > 1 ? $"({x.Count()}) {x.Key}" : x.Key));

                sb.AppendLine($"| {Cell(group.Key)} | {Score(runs)} | {Cell(rested)} | {Cell(tools)} | {Cell(why)} |");
            }

            sb.AppendLine();
            sb.AppendLine("## Detail");

            foreach (var group in ByCheck(results))
            {
                var runs = group.ToList();
                sb.AppendLine();
                sb.AppendLine($"### {group.Key}: {Score(runs)}");
                sb.AppendLine();
                // Every run in the group shares the check id, so the first run's Why stands for
                // the whole check.
                sb.AppendLine("*" + runs[0].Check.Why + "*");

                foreach (var r in runs)
                {
                    sb.AppendLine();
                    // An incomplete run is labelled as such whatever its outcome.
                    sb.AppendLine($"#### Run {r.Run}: {(r.Incomplete ? "did not complete" : Word(r.Outcome))}");
                    sb.AppendLine();
                    AppendRun(sb, r);
                }
            }
        }

        private static string Score(System.Collections.Generic.IReadOnlyList<TessaCheckResult> runs)
        {
            // A check shows "skipped" only when all of its runs were skipped; otherwise passes
            // over scored runs, e.g. one pass, one fail and one incomplete give "1/2 (1 did not
            // complete)".
            if (runs.All(r => r.Outcome == TessaCheckOutcome.Skipped))
            {
                return "skipped";
            }

            var scored = runs.Where(r => r.Outcome != TessaCheckOutcome.Skipped && !r.Incomplete).ToList();
            var line = $"{scored.Count(r => r.Outcome == TessaCheckOutcome.Passed)}/{scored.Count}";

            var incomplete = runs.Count(r => r.Incomplete);
            return incomplete > 0 ? $"{line} ({incomplete} did not complete)" : line;
        }

        private static string Word(TessaCheckOutcome o)
        {
            switch (o)
            {
                case TessaCheckOutcome.Passed:
                    return "PASS";
                case TessaCheckOutcome.Failed:
                    return "FAIL";
                default:
                    // The default branch covers Skipped and any other value.
                    return "skipped";
            }
        }

        private static string Cell(string s)
        {
            // Null becomes an empty cell; a pipe gets a backslash so Markdown does not read it as
            // a column break.
            return (s ?? string.Empty).Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
        }

        private static string OneLine(string s)
        {
            return s.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>Trims a long text with a note of the original length, so the log says a value was cut rather than that it ended there.</summary>
        private static string Trim(string s, int max)
        {
            // Null or empty text comes back unchanged; a 1500-character reply with a limit of 1200
            // keeps its first 1200 characters, followed by "… (1500 chars)".
            return string.IsNullOrEmpty(s) || s.Length <= max
                ? s
                : s.Substring(0, max) + $"… ({s.Length} chars)";
        }

        private static string Quote(string s)
        {
            // CRLF is turned into LF before splitting so no stray carriage return stays behind,
            // and every line gets "> " so a multi-line reply stays in one blockquote; null becomes
            // a single "> ".
            return string.Join(
                Environment.NewLine,
                (s ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(l => "> " + l));
        }
    }
}
