/*
 * Builds the rows for the calling-services and failed-calls tables as ScreenRow objects, each
 * pairing a row key with its cells. Callers pass caller data and the table's row count. Each
 * builder returns either real rows or a single grey message row when callers are unknown or
 * nothing has been seen. Sender formats one caller's status, rate and idle time, Fit trims long
 * lists and adds a "+N more" row, and Errors lists failed calls up to the row count. Text goes
 * through RichTextSafe.Text with length caps, and fixed colours mark the failed, sending and quiet
 * states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public sealed class ScreenRow
    {
        public ScreenRow(object key, params TableContent[] cells)
        {
            Key = key;
            Cells = cells;
        }

        /// <summary>
        /// Key is a caller's node key for sender rows, the failed span for error rows, and null for
        /// message rows.
        /// </summary>
        public object Key { get; }
        public TableContent[] Cells { get; }
    }

    public static class PhantomScreenRows
    {
        public const int NameLength = 64;
        public const int OperationLength = 83;

        private const int SenderNameInOperation = 40;

        public const int CallingColumns = 5;
        public const int ErrorColumns = 3;
        public const int LogColumns = 3;
        public const int CostColumns = 5;

        public const string PublishersNotKnown = "Publishers unknown here";
        public const string NoLogs = "No logs received";

        public static string NoSender(bool isQueue) => isQueue ? "No publisher seen yet" : "No caller seen yet";
        public const string NoAiUsage = "No AI use in last min";

        public static string NoFailures(bool isQueue, TimeSpan watched)
        {
            var minutes = WatchedMinutes(watched);
            return isQueue
                ? $"No failed publishes: {minutes} min"
                : $"No failed calls: {minutes} min";
        }

        /// <summary>
        /// Clamps the value to between 1 and the failure window's length. With a 10-minute window,
        /// 30 seconds watched gives 1 and 25 minutes gives 10, so the message never claims more
        /// minutes than the window covers.
        /// </summary>
        public static int WatchedMinutes(TimeSpan watched)
        {
            return Math.Max(1, Math.Min((int)CallerLedger.FailedWindow.TotalMinutes, (int)watched.TotalMinutes));
        }

        /// <summary>
        /// Puts the text in the first cell in the quiet colour and blanks the remaining cells so
        /// the row matches the table's column count. Columns must be at least 1, or cells[0]
        /// throws.
        /// </summary>
        public static ScreenRow Message(string words, int columns)
        {
            var cells = new TableContent[columns];
            cells[0] = new TableContent(Quiet, words);
            for (var i = 1; i < columns; i++)
            {
                cells[i] = new TableContent(string.Empty);
            }
            return new ScreenRow(null, cells);
        }

        public static ScreenRow Sender(PhantomCaller caller, bool isQueue)
        {
            // Failures take precedence over activity, so a caller with any failed calls per minute
            // shows as failed even while it is still calling.
            var state = caller.FailedPerMinute > 0
                ? new TableContent(Failed, $"{FacilityFormat.FormatOperationCount(caller.FailedPerMinute)}/m failed")
                : caller.CallsPerMinute > 0
                    ? new TableContent(Sending, isQueue ? "publishing" : "calling")
                    : new TableContent(Quiet, "quiet");

            var wait = "-";
            if (caller.CallsPerMinute > 0)
            {
                wait = $"{FacilityFormat.FormatOperationCount(caller.CallsPerMinute)}/m";
                // The p95 wait is appended only for non-queue callers that report one. Queue rows
                // show just the rate.
                if (!isQueue && caller.WaitP95Ms is { } wait95)
                {
                    wait += $" · {FacilityFormat.FormatDurationMs(wait95)}";
                }
            }

            // Builds five cells in CallingColumns order: the name coloured from its own text, the
            // instance, the state, the rate, and the time since the last call.
            return new ScreenRow(
                caller.NodeKey,
                new TableContent(TableContent.GetColorFromGuid(caller.Name), RichTextSafe.Text(caller.Name, NameLength)),
                new TableContent(RichTextSafe.Text(caller.Instance, NameLength)),
                state,
                new TableContent(wait),
                new TableContent(FacilityFormat.FormatIdleSeconds((float)caller.SinceLastCall.TotalSeconds)));
        }

        /// <summary>
        /// Caps rows at the table's height; an overflow shows the start of the list
        /// followed by a count of the rows left out.
        /// </summary>
        public static IReadOnlyList<ScreenRow> Fit(IReadOnlyList<ScreenRow> rows, int rowCount, int columns)
        {
            // A list that already fits is returned unchanged, even when it is empty.
            if (rows.Count <= rowCount)
            {
                return rows;
            }
            if (rowCount <= 0)
            {
                return Array.Empty<ScreenRow>();
            }
            // One slot is kept for the summary row, so 12 rows into 10 keeps 9 and adds "+3 more".
            // With rowCount 1, only the summary row remains.
            var fitted = rows.Take(rowCount - 1).ToList();
            fitted.Add(Message($"+{rows.Count - fitted.Count} more", columns));
            return fitted;
        }

        public static IReadOnlyList<ScreenRow> CallingServices(
            PhantomCallers senders,
            IReadOnlyList<PhantomCaller> ordered,
            bool isQueue,
            int rowCount)
        {
            // The unknown and empty cases each return one message row, whatever rowCount is.
            if (!senders.Known)
            {
                return new[] { Message(PublishersNotKnown, CallingColumns) };
            }
            if (ordered.Count == 0)
            {
                return new[] { Message(NoSender(isQueue), CallingColumns) };
            }
            return Fit(ordered.Select(c => Sender(c, isQueue)).ToList(), rowCount, CallingColumns);
        }

        private static string Shortened(string name)
        {
            // Caps caller names at 40 characters so the span name still has room within
            // OperationLength. A null name passes through and prints as empty.
            return name is not null && name.Length > SenderNameInOperation
                ? name.Substring(0, SenderNameInOperation)
                : name;
        }

        public static IReadOnlyList<ScreenRow> Errors(PhantomCallers senders, bool isQueue, int rowCount)
        {
            if (!senders.Known)
            {
                return new[] { Message(PublishersNotKnown, ErrorColumns) };
            }
            // Failures without a span are skipped. The list is cut at rowCount with no "+N more"
            // row, unlike Fit.
            var rows = senders.FailedCalls
                .Where(f => f.Span is not null)
                .Take(rowCount)
                .Select(f => new ScreenRow(
                    f.Span,
                    new TableContent(Failed, f.Span.EndTime.ToLocalTime().ToLongTimeString()),
                    new TableContent(Failed, RichTextSafe.Text($"{Shortened(f.CallerName)}: {f.Span.SpanName}", OperationLength)),
                    new TableContent(FacilityFormat.FormatDurationMs(f.Span.DurationMs))
                ))
                .ToList();
            // An empty result becomes one message stating how many minutes were watched.
            return rows.Count > 0
                ? rows
                : new List<ScreenRow> { Message(NoFailures(isQueue, senders.Watched), ErrorColumns) };
        }

        /// <summary>
        /// RGB colours for the failed (red), sending (green) and quiet (grey) states.
        /// </summary>
        private static readonly Color Failed = new(1f, 0.3f, 0.3f);
        private static readonly Color Sending = new(0.4f, 1f, 0.4f);
        private static readonly Color Quiet = new(0.6f, 0.6f, 0.6f);
    }
}
