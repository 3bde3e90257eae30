using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Identity
{
    /// <summary>
    /// A pair whose reasoning the detector has written down. The reasoning can say no, and
    /// a human can still override it: the system suggests, the human decides.
    /// </summary>
    public sealed class RenameSuggestion
    {
        internal RenameSuggestion(ServiceIdentity from, ServiceIdentity to, RenameBasis basis, double rank)
        {
            From = from;
            To = to;
            Basis = basis;
            Rank = rank;
        }

        public ServiceIdentity From { get; }
        public ServiceIdentity To { get; }
        public RenameBasis Basis { get; }

        /// <remarks>
        /// How similar the two service names are, 0 to 1. Suggestions lead with this, not
        /// with the order the list happens to be in.
        /// </remarks>
        public double Rank { get; }

        public override string ToString() => $"{From} -> {To}: {Basis}";
    }

    /// <summary>A candidate the detector looked at and what it decided about it.</summary>
    public sealed class RenameCandidate
    {
        internal RenameCandidate(ServiceIdentity from, ServiceIdentity to, RenameRule? withheldBy, RenameSuggestion? suggestion)
        {
            From = from;
            To = to;
            WithheldBy = withheldBy;
            Suggestion = suggestion;
        }

        public ServiceIdentity From { get; }
        public ServiceIdentity To { get; }

        /// <remarks>
        /// The rule that withheld the suggestion, and null for a suggestion. Every
        /// candidate the rules found carries its reason, where the printed result could
        /// only carry the survivors.
        /// </remarks>
        public RenameRule? WithheldBy { get; }

        /// <remarks>
        /// The suggestion itself; null when a rule withheld the pair.
        /// </remarks>
        public RenameSuggestion? Suggestion { get; }
    }

    /// <summary>
    /// Pairs each quiet service with services first seen within the handover window after it, then
    /// judges each pair through fixed rules in a fixed order. The first rule that fails is recorded
    /// as the reason.
    /// </summary>
    public static class RenameDetector
    {
        /// <summary>
        /// How much of a name is compared with another: the same stretch is taken of both
        /// so neither side is favoured. 256 characters is far past any service name on
        /// either platform (SQS names are capped at eighty), so nothing real is changed.
        /// </summary>
        private const int MaxComparedLength = 256;

        /// <summary>
        /// Ranked rename suggestions, best first, each with its basis.
        /// </summary>
        public static IReadOnlyList<RenameSuggestion> Detect(
            IEnumerable<ServiceActivity> activity,
            DateTimeOffset asOf,
            DateTimeOffset historyStart,
            IEnumerable<ServiceRename>? confirmed = null,
            IEnumerable<RenamePair>? rejected = null,
            RenameDetectorOptions? options = null,
            bool samplingAttested = false)
            => Suggestions(Run(activity, asOf, historyStart, confirmed, rejected, options, samplingAttested));

        [Obsolete("Pass historyStart: the overload that requires it. A null history start is for tests only (Carver #7881, condition 2).")]
        public static IReadOnlyList<RenameSuggestion> Detect(
            IEnumerable<ServiceActivity> activity,
            DateTimeOffset asOf,
            IEnumerable<ServiceRename>? confirmed = null,
            IEnumerable<RenamePair>? rejected = null,
            RenameDetectorOptions? options = null,
            bool samplingAttested = false,
            DateTimeOffset? historyStart = null)
            => Suggestions(Run(activity, asOf, historyStart, confirmed, rejected, options, samplingAttested));

        /// <summary>
        /// Every candidate the rules found, suggested or not, so a consumer can print the
        /// basis of the withholdings: which rule withheld a pair, and on which number.
        /// </summary>
        public static IReadOnlyList<RenameCandidate> Screen(
            IEnumerable<ServiceActivity> activity,
            DateTimeOffset asOf,
            DateTimeOffset historyStart,
            IEnumerable<ServiceRename>? confirmed = null,
            IEnumerable<RenamePair>? rejected = null,
            RenameDetectorOptions? options = null,
            bool samplingAttested = false)
            => Run(activity, asOf, historyStart, confirmed, rejected, options, samplingAttested)
                .OrderBy(c => c.From.ToCanonicalString(), StringComparer.Ordinal)
                .ThenBy(c => c.To.ToCanonicalString(), StringComparer.Ordinal)
                .ToArray();

        /// <summary>
        /// Only pairs that passed every rule are kept. Ties in Rank fall back to ordinal name
        /// order, so equal input always prints the same list.
        /// </summary>
        private static IReadOnlyList<RenameSuggestion> Suggestions(IEnumerable<RenameCandidate> candidates)
            => candidates.Where(c => c.Suggestion != null).Select(c => c.Suggestion!)
                // Equal confidence leads with the closer names, not with the order the
                // list holds.
                .OrderByDescending(s => s.Rank)
                .ThenBy(s => s.From.ToCanonicalString(), StringComparer.Ordinal)
                .ThenBy(s => s.To.ToCanonicalString(), StringComparer.Ordinal)
                .ToArray();

        private static List<RenameCandidate> Run(
            IEnumerable<ServiceActivity> activity,
            DateTimeOffset asOf,
            DateTimeOffset? historyStart,
            IEnumerable<ServiceRename>? confirmed,
            IEnumerable<RenamePair>? rejected,
            RenameDetectorOptions? options,
            bool samplingAttested)
        {
            if (activity == null) throw new ArgumentNullException(nameof(activity));
            // Without options, callers and dependencies must each overlap by at least 0.8.
            var numbers = options ?? new RenameDetectorOptions(null, null, 0.8, 0.8, null);
            // The sort by FirstSeen is required: FirstWithin's binary search and the loop's early
            // break both depend on it. The name tie-break makes the order stable.
            var services = activity.Where(a => a != null).OrderBy(a => a.FirstSeen)
                .ThenBy(a => a.Service.ToCanonicalString(), StringComparer.Ordinal).ToArray();
            // A service listed twice would pair with itself under another reference, so duplicates
            // are refused outright.
            if (services.Select(a => a.Service).Distinct().Count() != services.Length)
                throw new ArgumentException("Each service may appear only once.", nameof(activity));
            var ruled = (confirmed == null ? Array.Empty<ServiceRename>() : confirmed.Where(r => r != null).ToArray());
            var map = RenameMap.From(ruled);
            // Refusals are normalised: once a confirmed rename has moved a name on, the
            // pair has a new spelling, and a refusal that must not expire is one spelled
            // the way the detector compares pairs.
            var refused = new HashSet<(ServiceIdentity Old, ServiceIdentity New)>();
            // Confirmed renames are refused too, so a pair already ruled on is not suggested again
            // under either spelling.
            foreach (var refusal in ruled)
                Refuse(refused, map, refusal.From, refusal.To);
            if (rejected != null)
                foreach (var pair in rejected.Where(p => p != null))
                    Refuse(refused, map, pair.From, pair.To);
            // Without a history start, the earliest FirstSeen stands in for it. A service first
            // seen within W of that start may simply predate the record, so it is never read as a
            // newcomer.
            var history = historyStart ?? (services.Length == 0 ? asOf : services[0].FirstSeen);
            // This maps each address to every service that ever held it. It is used to discount
            // addresses held by a third service through the handover.
            var holders = services
                .SelectMany(a => a.Addresses.Select(address => (Address: address, Holder: a)))
                .GroupBy(h => h.Address, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(h => h.Holder).ToArray(), StringComparer.Ordinal);

            var candidates = new List<RenameCandidate>();
            foreach (var from in services)
            {
                var quiet = asOf - from.LastSeen;
                // A name still reporting near the cut has not gone quiet.
                if (quiet < numbers.QuietFor) continue;
                // Silence counts only when it is longer than the longest gap the name has had
                // before.
                var quieterThanEver = quiet > from.LongestGap;
                // Only services overlapping [LastSeen, LastSeen+W]: the list is sorted by
                // FirstSeen, so the window is bounded from below here and closed from
                // above below, exactly as the rule is.
                var start = FirstWithin(services, from.LastSeen, numbers.HandoverWindow);
                for (int i = start; i < services.Length; i++)
                {
                    var to = services[i];
                    // Because the list is sorted, every later service also starts too late.
                    if (to.FirstSeen - from.LastSeen > numbers.HandoverWindow) break;
                    if (ReferenceEquals(to, from)) continue;
                    // A handover needs all four conditions: silence beyond any earlier gap, a
                    // newcomer not explained by the start of history, an old name that began
                    // first, and a new name that outlived it.
                    var handover = quieterThanEver
                        && to.FirstSeen - history > numbers.HandoverWindow
                        && from.FirstSeen < to.FirstSeen && to.LastSeen > from.LastSeen;
                    if (handover)
                        candidates.Add(Judge(from, to, asOf, numbers, samplingAttested, refused, map, holders));
                    else
                        candidates.Add(new RenameCandidate(from.Service, to.Service, RenameRule.Handover, null));
                }
            }
            return candidates;
        }

        private static RenameCandidate Judge(
            ServiceActivity from, ServiceActivity to, DateTimeOffset asOf,
            RenameDetectorOptions numbers, bool samplingAttested,
            HashSet<(ServiceIdentity, ServiceIdentity)> refused, RenameMap map,
            Dictionary<string, ServiceActivity[]> holders)
        {
            // The pair is judged after every name it references has been moved: a refusal
            // survives the rename it was refused under, and two spellings of one pair no
            // longer get two answers.
            RenameCandidate withheld(RenameRule rule) => new RenameCandidate(from.Service, to.Service, rule, null);
            var oldName = map.Canonical(from.Service); var newName = map.Canonical(to.Service);
            // The two names already resolve to one service through confirmed renames, so there is
            // nothing left to suggest.
            if (refused.Contains((oldName, newName)) || oldName.Equals(newName)) return withheld(RenameRule.RuledOn);

            // Each side's mention of the other, under either name, is removed before comparing.
            // Otherwise the two names would count as a peer they share.
            var fromPeers = new[] { NodeIds.ForService(from.Service), NodeIds.ForService(to.Service) };
            var callers = Shared(Recent(from, from.Callers, numbers.PeerLookback), to.Callers, fromPeers, out var callerOverlap);
            // At least one shared caller is required in addition to the ratio.
            if (callerOverlap.Shared < 1 || callerOverlap.Ratio < numbers.CallerOverlap) return withheld(RenameRule.Callers);
            Shared(Recent(from, from.Dependencies, numbers.PeerLookback), to.Dependencies, fromPeers, out var dependencyOverlap);
            if (dependencyOverlap.Ratio < numbers.DependencyOverlap) return withheld(RenameRule.Dependencies);

            // An address another service held through the handover is load balancing, not
            // a takeover, and carries no evidence; rhythm can still speak, but only where
            // there are dependencies to compare.
            var shared = from.Addresses.Intersect(to.Addresses, StringComparer.Ordinal)
                .Where(a => !holders[a].Any(h => HeldThrough(h, from, to, numbers.HandoverWindow))).ToArray();
            // A null rhythm never matches, even when both sides are null.
            var rhythmMatched = from.Rhythm != null && string.Equals(from.Rhythm, to.Rhythm, StringComparison.Ordinal);
            // Rhythm alone is not enough when neither side has dependencies, because there is
            // nothing else to corroborate it.
            if (shared.Length == 0 && (!rhythmMatched || dependencyOverlap.Total == 0)) return withheld(RenameRule.AddressOrRhythm);
            var basis = new RenameBasis(from, to, asOf, callerOverlap, callers, dependencyOverlap, shared,
                rhythmMatched, numbers, partial: !samplingAttested);
            // Rank compares the service names only; namespace and instance play no part.
            var suggestion = new RenameSuggestion(from.Service, to.Service, basis, Similarity(from.Service.Service, to.Service.Service));
            return new RenameCandidate(from.Service, to.Service, null, suggestion);
        }

        /// <summary>The first service whose FirstSeen is no more than the window before lastSeen, by binary search.</summary>
        private static int FirstWithin(ServiceActivity[] byFirstSeen, DateTimeOffset lastSeen, TimeSpan window)
        {
            // This is a lower-bound search. It returns Length when every service started more than
            // the window before lastSeen.
            int lo = 0, hi = byFirstSeen.Length;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                // The midpoint is written this way so it cannot overflow.
                if (lastSeen - byFirstSeen[mid].FirstSeen > window) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        private static void Refuse(HashSet<(ServiceIdentity, ServiceIdentity)> refused, RenameMap map, ServiceIdentity a, ServiceIdentity b)
        {
            var (oldName, newName) = (map.Canonical(a), map.Canonical(b));
            // Both the raw pair and the pair resolved through the map are stored, in both
            // directions. A refusal therefore holds before and after any rename it spans.
            refused.Add((a, b)); refused.Add((b, a));
            refused.Add((oldName, newName)); refused.Add((newName, oldName));
        }

        /// <summary>
        /// True when some service other than from or to straddled the quiet period: the
        /// address had two live users then, so it carries no takeover evidence. A holder
        /// is someone present well before from goes quiet and still present within the
        /// window of it.
        /// </summary>
        private static bool HeldThrough(ServiceActivity holder, ServiceActivity from, ServiceActivity to, TimeSpan window)
            => !ReferenceEquals(holder, from) && !ReferenceEquals(holder, to)
                && from.LastSeen - holder.FirstSeen > window
                && from.LastSeen - holder.LastSeen <= window;

        /// <summary>
        /// A peer with no last-seen time on record is always kept, and a null lookback keeps every
        /// peer.
        /// </summary>
        private static IEnumerable<string> Recent(ServiceActivity service, IReadOnlyList<string> peers, TimeSpan? lookback)
            => lookback == null
                ? (IEnumerable<string>)peers
                : peers.Where(p => !service.PeersLastSeen.TryGetValue(p, out var seen) || service.LastSeen - seen <= lookback.Value);

        private static string[] Shared(IEnumerable<string> a, IReadOnlyList<string> b, string[] selves, out RenameOverlap overlap)
        {
            var left = new HashSet<string>(a, StringComparer.Ordinal);
            var right = new HashSet<string>(b, StringComparer.Ordinal);
            left.ExceptWith(selves); right.ExceptWith(selves);
            var shared = left.Where(right.Contains).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // Total is the size of the union. For example, {a,b,c} and {b,c,d} share 2, with a
            // total of 4.
            overlap = new RenameOverlap(shared.Length, left.Count + right.Count - shared.Length);
            return shared;
        }

        /// <summary>
        /// The fraction of a name two strings agree on, as Levenshtein distance over the
        /// longer of them: 1 for identical, 0 for nothing shared. Used for ranking only.
        /// </summary>
        private static double Similarity(string a, string b)
        {
            // Names are compared without regard to case, and only the clipped stretch counts.
            var left = Clip(a).ToUpperInvariant();
            var right = Clip(b).ToUpperInvariant();
            int longest = Math.Max(left.Length, right.Length);
            // For example, "ORDERS" against "ORDER" has distance 1 over longest 6, giving about
            // 0.833. Two empty names count as identical.
            return longest == 0 ? 1 : 1 - (double)Distance(left, right) / longest;
        }

        private static string Clip(string name) => name.Length <= MaxComparedLength ? name : name.Substring(0, MaxComparedLength);

        private static int Distance(string a, string b)
        {
            // Only two rows are kept, so memory grows with the length of b alone.
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int substitute = previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);
                    current[j] = Math.Min(substitute, Math.Min(previous[j], current[j - 1]) + 1);
                }
                // After the swap, previous holds the row just finished, which is why the result is
                // read from previous.
                var swap = previous; previous = current; current = swap;
            }
            return previous[b.Length];
        }
    }
}
