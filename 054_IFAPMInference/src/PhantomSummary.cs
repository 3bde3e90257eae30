using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IF.APM.Inference
{
    /// <summary>One phantom node, as the summary names it: the model's stable node id beside
    /// the operator's name and the reason the evidence alone will stand.</summary>
    public sealed class SummaryEntry
    {
        internal SummaryEntry(string nodeId, string name, string sentence)
        {
            NodeId = nodeId;
            Name = name;
            Sentence = sentence;
        }

        public string NodeId { get; }

        public string Name { get; }

        public string Sentence { get; }
    }

    /// <summary>The phantom summary — the state of the grid right now, and the ready-made
    /// paragraph that states it.
    ///
    /// This is a LIVE READING, never a memory: it describes the graph as it stands at the
    /// moment it is built, and the very next publish may change it.</summary>
    public sealed class PhantomSummary
    {
        public const string Heading = "PHANTOMS ON THE SERVICE MAP RIGHT NOW:";

        public const string NoneText =
            Heading + " none. Say so plainly if asked — this is a live reading, not a guess.";

        /// <summary>No findings received: a product answering from this graph must not say
        /// there are none.</summary>
        public const string NotYetReceivedText =
            Heading + " not known yet. This view has not received the grid's findings. " +
            "Do not say there are none.";

        private PhantomSummary(SummaryState state, IReadOnlyList<SummaryEntry> phantoms, IReadOnlyList<SummaryEntry> undecided, string text)
        {
            State = state;
            Phantoms = phantoms;
            Undecided = undecided;
            Text = text;
        }

        public SummaryState State { get; }

        /// <summary>The phantoms standing now, each by node id and name.</summary>
        public IReadOnlyList<SummaryEntry> Phantoms { get; }

        /// <summary>The nodes with no verdict yet — never counted among the phantoms.</summary>
        public IReadOnlyList<SummaryEntry> Undecided { get; }

        public string Text { get; }

        /// <summary>
        /// Builds the summary for a view of <paramref name="graph"/>.
        /// </summary>
        /// <param name="findingsReceived">Whether the view has received the grid's findings —
        /// the whole of the unknown case.</param>
        public static PhantomSummary Build(InferredGraph graph, bool findingsReceived)
        {
            if (graph is null)
            {
                throw new ArgumentNullException(nameof(graph));
            }
            var phantoms = graph.Nodes
                .Where(node => node.State == PlatformState.Phantom)
                .Select(node => new SummaryEntry(
                    node.Id,
                    NameOf(node),
                    // A marked node whose reason did not travel owns up rather than guess.
                    node.PhantomReason is { } r ? Rules.SentenceFor(r) : "inferred from other services' spans"))
                .ToArray();
            // Every indeterminate node counts here, whatever its reason, including grid-wide ones.
            var near = graph.Nodes.Where(node => node.State == PlatformState.Indeterminate).ToArray();
            var undecided = near
                .Select(node => new SummaryEntry(node.Id, NameOf(node), CannotTellSentenceFor(node.IndeterminateReason.GetValueOrDefault())))
                .ToArray();
            // Only reasons affecting the whole grid block judgement; each is named once, in enum
            // order.
            var blind = near
                .Where(node => node.IndeterminateReason is { } reason && GridWide.Contains(reason))
                .Select(node => node.IndeterminateReason!.Value)
                .Distinct()
                .OrderBy(reason => reason)
                .ToArray();
            // Order matters: unknown findings outrank all, a grid-wide blind reason outranks
            // standing phantoms, and undecided nodes alone never read as none.
            var state =
                !findingsReceived ? SummaryState.NoFindingsReceived
                : blind.Length > 0 ? SummaryState.CannotJudge
                : phantoms.Length > 0 ? SummaryState.Phantoms
                : near.Length > 0 ? SummaryState.TooYoungToKnow
                : SummaryState.ConfirmedComplete;

            if (state == SummaryState.NoFindingsReceived)
            {
                // With no findings, no lists are returned, so nothing can be read as an answer.
                return new PhantomSummary(state, Array.Empty<SummaryEntry>(), Array.Empty<SummaryEntry>(), NotYetReceivedText);
            }

            var text = new StringBuilder();
            switch (state)
            {
                case SummaryState.CannotJudge:
                    text.Append(Heading)
                        .Append(" cannot judge this grid right now (")
                        .Append(string.Join("; ", blind.Select(CannotTellSentenceFor)))
                        .Append("). Do not say there are none.");
                    // Phantoms still listed under a blind grid, but the text forbids claiming
                    // there are none.
                    AppendLines(text, phantoms, lead: "Phantoms that stand anyway:");
                    break;
                case SummaryState.Phantoms:
                    text.Append(Heading).Append(' ').Append(phantoms.Length)
                        .Append(". This is a live reading. Name them if asked:");
                    AppendLines(text, phantoms, lead: null);
                    if (near.Length > 0)
                    {
                        // Only the count of undecided nodes is given here, not their names.
                        text.Append('\n').Append("Too new to judge yet: ").Append(near.Length).Append('.');
                    }
                    break;
                case SummaryState.TooYoungToKnow:
                    text.Append(Heading).Append(" none confirmed. ")
                        .Append(near.Length).Append(near.Length == 1 ? " is" : " are")
                        .Append(" too new to judge yet, so do not say there are none.");
                    break;
                default:
                    text.Append(NoneText);
                    break;
            }

            return new PhantomSummary(state, phantoms, undecided, text.ToString());
        }
        private static readonly IndeterminateReason[] GridWide =
        {
            IndeterminateReason.SamplingUnknown,
            IndeterminateReason.FalseAlarmBudgetExceeded,
            IndeterminateReason.TelemetryVolumeDropped,
            IndeterminateReason.TailSampled,
            IndeterminateReason.WatermarkStale,
            IndeterminateReason.SubjectWatermarkStale,
            IndeterminateReason.EvidenceCapped,
        };

        public static string CannotTellSentenceFor(IndeterminateReason reason) => reason switch
        {
            IndeterminateReason.SamplingUnknown => "this grid's telemetry is patchy",
            IndeterminateReason.FalseAlarmBudgetExceeded => "too many recent findings were wrong, so new ones are held back",
            IndeterminateReason.TelemetryVolumeDropped => "this grid's telemetry volume dropped",
            IndeterminateReason.TailSampled => "its traffic is tail-sampled",
            IndeterminateReason.WatermarkStale => "this grid's telemetry has stopped arriving",
            IndeterminateReason.SubjectWatermarkStale => "some of this grid's telemetry is running behind",
            IndeterminateReason.EvidenceCapped => "this grid sends more names than can be kept, so some of its telemetry was not kept",
            _ => "too new to judge yet",
        };

        private static void AppendLines(StringBuilder text, IReadOnlyList<SummaryEntry> entries, string? lead)
        {
            if (entries.Count == 0)
            {
                return;
            }
            if (lead is not null)
            {
                text.Append('\n').Append(lead);
            }
            foreach (var entry in entries)
            {
                text.Append('\n').Append("- ").Append(entry.Name).Append(": ").Append(entry.Sentence);
            }
        }

        private static string NameOf(InferredNode node)
        {
            // The stored node identity is the authoritative name; the node's Name is the
            // fallback.
            var name = node.Node?.Identity?.Service ?? node.Name;
            // Blank names show as a fixed placeholder so every line has a name.
            return string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name.Trim();
        }
    }
}
