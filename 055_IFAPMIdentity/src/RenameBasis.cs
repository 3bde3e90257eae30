using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IF.APM.Identity
{
    /// <summary>
    /// Why a suggestion was suggested, plainly: every signal printed whether it fired or
    /// not, and the parameters beside the counts, because the printed counts mean nothing
    /// without them.
    /// </summary>
    public sealed class RenameBasis
    {
        /// <summary>
        /// Only the two names are kept, privately; the basis prints them through their canonical
        /// strings and otherwise exposes times and numbers.
        /// </summary>
        internal RenameBasis(
            ServiceActivity from, ServiceActivity to, DateTimeOffset asOf,
            RenameOverlap callers, IReadOnlyList<string> sharedCallers,
            RenameOverlap dependencies, IReadOnlyList<string> sharedAddresses,
            bool rhythmMatched, RenameDetectorOptions options, bool partial)
        {
            FromName = from.Service;
            ToName = to.Service;
            FromLastSeen = from.LastSeen;
            ToFirstSeen = to.FirstSeen;
            // QuietFor is measured from the cut, not from now. For example, a cut at 12:00 and a
            // last report at 09:30 give 2 h 30 min.
            QuietFor = asOf - from.LastSeen;
            Callers = callers;
            SharedCallers = sharedCallers;
            Dependencies = dependencies;
            SharedAddresses = sharedAddresses;
            RhythmMatched = rhythmMatched;
            Options = options;
            Partial = partial;
        }

        private ServiceIdentity FromName { get; }
        private ServiceIdentity ToName { get; }
        public DateTimeOffset FromLastSeen { get; }
        public DateTimeOffset ToFirstSeen { get; }

        /// <remarks>
        /// Compared with the longest gap the old name is known to have had; a name that
        /// goes quiet for an hour and comes back is a name with a downtime, not a rename.
        /// </remarks>
        public TimeSpan QuietFor { get; }

        public RenameOverlap Callers { get; }

        /// <summary>
        /// Which callers they are: shared "destination:" callers alone are weak evidence,
        /// because a queue may well have more than one consumer.
        /// </summary>
        public IReadOnlyList<string> SharedCallers { get; }

        /// <summary>
        /// The Count guard matters because All is true on an empty list, and no shared callers is
        /// not "shared queues alone".
        /// </summary>
        public bool OnSharedQueuesAlone =>
            SharedCallers.Count > 0
            && SharedCallers.All(c => c.StartsWith("destination:", StringComparison.Ordinal));

        public RenameOverlap Dependencies { get; }
        public IReadOnlyList<string> SharedAddresses { get; }
        public bool RhythmMatched { get; }
        public RenameDetectorOptions Options { get; }

        /// <remarks>
        /// True unless coverage is attested as non-partial, and absence in a partial span
        /// is not observed silence.
        /// </remarks>
        public bool Partial { get; }

        public string ToLine()
        {
            // Shared addresses take precedence over rhythm in the wording. The deploy rhythm is
            // named only when no address survived, with "address" or "addresses" chosen by count.
            string rhythm = RhythmMatched && SharedAddresses.Count == 0
                ? "the same deploy rhythm"
                : (SharedAddresses.Count == 1 ? "shared address " : "shared addresses ")
                    + Printable(string.Join(", ", SharedAddresses));
            string callers = Dependencies.Total == 0
                // No dependencies on either side is not two shared of four possible
                // edges: the signal is absent, so the line does not report a number.
                ? string .Format(CultureInfo.InvariantCulture, "{0} of {1} callers in common, no dependencies on either side, not compared,",
                    Callers.Shared, Callers.Total)
                : string .Format(CultureInfo.InvariantCulture, "{0} of {1} callers and {2} of {3} dependencies in common,",
                    Callers.Shared, Callers.Total, Dependencies.Shared, Dependencies.Total);
            // Invariant culture keeps the line identical on every machine. "0.###" prints 90
            // minutes as "90" and 0.8 as "0.8", so the printed W, Q, C and D read back as the
            // options given.
            string line = string.Format(CultureInfo.InvariantCulture,
                "{0} stopped reporting at {1}. {2} started at {3}, with {4} and {5}. W {6} min, Q {7} min, C {8}, D {9}.",
                Printable(FromName.ToCanonicalString()),
                Stamp(FromLastSeen),
                Printable(ToName.ToCanonicalString()),
                Stamp(ToFirstSeen),
                callers,
                rhythm,
                Options.HandoverWindow.TotalMinutes.ToString("0.###", CultureInfo.InvariantCulture),
                Options.QuietFor.TotalMinutes.ToString("0.###", CultureInfo.InvariantCulture),
                Options.CallerOverlap.ToString("0.###", CultureInfo.InvariantCulture),
                Options.DependencyOverlap.ToString("0.###", CultureInfo.InvariantCulture));
            // The lookback is printed only when set, because without it every peer on record was
            // compared.
            if (Options.PeerLookback != null)
                line += " Peers from the last " + Options.PeerLookback.Value.TotalMinutes.ToString("0.###", CultureInfo.InvariantCulture)
                    + " min of the old name.";
            // The partial note comes last so the rest of the line reads the same either way.
            return Partial ? line + " Partial: this grid's sampling is not attested." : line;
        }

        public override string ToString() => ToLine();

        /// <summary>
        /// Control characters become spaces so a name holding a newline cannot split one suggestion
        /// into several printed lines.
        /// </summary>
        private static string Printable(string text) =>
            new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());

        /// <summary>
        /// Stamps are in UTC with a literal Z. For example, 14:00 at +02:00 prints as 12:00:00Z.
        /// </summary>
        private static string Stamp(DateTimeOffset at) =>
            at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
}
