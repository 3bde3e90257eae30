using IF.APM.Layout.Encoding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FC = System.Globalization.CultureInfo;

namespace IF.APM.Layout
{
    /// <summary>
    /// The typed forms of truth: topology kinds and the seen, retire and revive
    /// membership kinds, each with a canonical key built from its kind, its grid
    /// and its fields.
    /// </summary>
    public sealed class LayoutFact : IEquatable<LayoutFact>
    {
        /// <summary>
        /// The latest instant the wire format can carry, in Unix seconds: 9999-12-31T23:59:59Z.
        /// </summary>
        public const long MaxTick = 253402300799L;

        /// <summary>
        /// Private so that every fact passes the checks in Create; the key is computed once here
        /// from the grid, kind and fields.
        /// </summary>
        private LayoutFact(Guid grid, FactKind kind, IReadOnlyList<string> fields,
            long firstReceivedTick, long? bucket)
        {
            Grid = grid; Kind = kind; Fields = fields; FirstReceivedTick = firstReceivedTick;
            Bucket = bucket; Key = FactKeys.Key(grid, kind, fields);
        }

        public Guid Grid { get; }
        public FactKind Kind { get; }

        /// <summary>
        /// The key fields, in canonical order. A seen, retire or revive fact
        /// leads with its subject's own canonical key.
        /// </summary>
        public IReadOnlyList<string> Fields { get; }

        /// <summary>Unix seconds, UTC.</summary>
        public long FirstReceivedTick { get; }
        public string Key { get; }

        /// <summary>The bucket floor of a seen, retire or revive fact; null for the rest.</summary>
        public long? Bucket { get; }

        /// <summary>True for every kind but seen.</summary>
        public bool IsTopology => Kind != FactKind.Seen;

        /// <summary>
        /// A service or dependency fact has exactly one key field, the node id.
        /// </summary>
        public static LayoutFact Service(Guid grid, string id, long firstReceivedTick) =>
            Create(grid, FactKind.Service, firstReceivedTick, id);

        public static LayoutFact Dependency(Guid grid, string id, long firstReceivedTick) =>
            Create(grid, FactKind.Dependency, firstReceivedTick, id);

        /// <summary>
        /// An edge runs from caller to callee, and its key keeps that order, so a-to-b and b-to-a
        /// are different facts.
        /// </summary>
        public static LayoutFact Edge(Guid grid, string caller, string callee, long firstReceivedTick)
        {
            // The comparison is ordinal, so ids that differ only in case or normalization still
            // count as two different nodes.
            if (string.Equals(caller, callee, StringComparison.Ordinal))
                throw new ArgumentException("A node does not depend on itself.", "callee");
            return Create(grid, FactKind.Edge, firstReceivedTick, caller, callee);
        }

        public static LayoutFact Alias(Guid grid, string from, string to, long firstReceivedTick) =>
            Create(grid, FactKind.Alias, firstReceivedTick, from, to);

        /// <summary>
        /// A seen, retire or revive fact: the subject's canonical key and its
        /// own bucket floor. The bucket must be a canonical non-negative decimal
        /// and never later than the fact's own tick.
        /// </summary>
        public static LayoutFact Membership(FactKind kind, LayoutFact subject, long bucket, long firstReceivedTick)
        {
            // Only membership kinds take a subject; a topology kind here would throw before any
            // key is built.
            if (kind != FactKind.Seen && kind != FactKind.Retire && kind != FactKind.Revive)
                throw new ArgumentOutOfRangeException("kind", kind, "Only seen, retire and revive name a subject.");
            if (subject == null) throw new ArgumentNullException("subject");
            // An alias, seen, retire or revive fact cannot be a subject, so membership never
            // nests.
            if (!subject.IsNode && subject.Kind != FactKind.Edge)
                throw new ArgumentException("A subject is a service, dependency or edge fact.", "subject");
            // The bucket is written as an invariant decimal, so ParseBucket in Create reads back
            // the same string; a negative bucket fails there.
            return Create(subject.Grid, kind, firstReceivedTick, subject.Key, bucket.ToString(FC.InvariantCulture));
        }

        /// <summary>
        /// Every public builder ends here, so a fact of any kind holds these rules: a real grid, a
        /// known kind, a tick from 0 to MaxTick, and the right number of non-empty fields.
        /// </summary>
        public static LayoutFact Create(Guid grid, FactKind kind, long firstReceivedTick, params string[] fields)
        {
            if (grid == Guid.Empty) throw new ArgumentException("A grid is required.", "grid");
            if (!Enum.IsDefined(typeof(FactKind), kind))
                throw new ArgumentOutOfRangeException("kind", kind, "Unknown fact kind.");
            if (firstReceivedTick < 0 || firstReceivedTick > MaxTick)
                throw new ArgumentOutOfRangeException("firstReceivedTick", firstReceivedTick,
                    string.Format("A tick is from 0 to {0}.", MaxTick));
            if (fields == null) throw new ArgumentNullException("fields");
            if (fields.Length != FieldCount(kind))
                throw new ArgumentException(string.Format("A {0} fact has {1} key field(s), not {2}.",
                    kind, FieldCount(kind), fields.Length), "fields");
            // An empty field is rejected here, so no key part after the grid is ever empty, which
            // IsSubjectKeyOf relies on.
            if (fields.Any(string.IsNullOrEmpty)) throw new ArgumentException("Key fields cannot be empty.", "fields");

            // A topology field is a node id, at most the cap; membership fields are the subject key and the bucket.
            if (!IsMembership(kind) && fields.Any(f => LayoutLimits.Utf8Bytes(f) > LayoutLimits.MaxIdBytes))
                throw new ArgumentException(string.Format("A node id is at most {0} UTF-8 bytes.", LayoutLimits.MaxIdBytes), "fields");

            long? bucket = null;
            if (IsMembership(kind))
            {
                // The subject key must carry this fact's own grid, so membership cannot point into
                // another grid.
                if (!FactKeys.IsSubjectKeyOf(fields[0], grid))
                    throw new ArgumentException("A membership fact names a service, dependency or edge key of its own grid.", "fields");
                bucket = ParseBucket(fields[1], firstReceivedTick);
            }
            // The fields are copied, so changing the caller's array afterwards does not change
            // Fields or Key.
            return new LayoutFact(grid, kind, fields.ToArray(), firstReceivedTick, bucket);
        }

        public bool IsNode { get { return Kind == FactKind.Service || Kind == FactKind.Dependency; } }

        /// <summary>A copy of this fact with a different tick.</summary>
        public LayoutFact At(long firstReceivedTick) =>
            Create(Grid, Kind, firstReceivedTick, Fields.ToArray());

        /// <summary>
        /// Equality needs both the key and the tick to match, but the hash uses only the key; equal
        /// facts still hash alike, and the same fact at two ticks shares a bucket.
        /// </summary>
        public bool Equals(LayoutFact other) =>
            other != null && string.Equals(Key, other.Key, StringComparison.Ordinal)
                          && FirstReceivedTick == other.FirstReceivedTick;

        public override bool Equals(object obj) { return Equals(obj as LayoutFact); }
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Key); }
        public override string ToString() { return Key; }

        private static bool IsMembership(FactKind kind)
        {
            return kind == FactKind.Seen || kind == FactKind.Retire || kind == FactKind.Revive;
        }

        private static long ParseBucket(string field, long firstReceivedTick)
        {
            long bucket;
            // The round trip rejects "007", "+7" and " 7", so each bucket has exactly one spelling
            // and one key. NumberStyles.None already rejects signs and spaces.
            if (!long.TryParse(field, System.Globalization.NumberStyles.None, FC.InvariantCulture, out bucket) ||
                !string.Equals(bucket.ToString(FC.InvariantCulture), field, StringComparison.Ordinal))
                throw new ArgumentException("A bucket is a canonical non-negative decimal.", "field");
            // A bucket floor is never later than the fact's own tick: with tick 1000, bucket 1000
            // passes and bucket 1001 throws.
            if (bucket > firstReceivedTick)
                throw new ArgumentException("A bucket is never later than its own tick allows.", "field");
            return bucket;
        }

        private static int FieldCount(FactKind kind)
        {
            // Node kinds have one field; edge and alias have two (from and to); membership kinds
            // have two (the subject key and the bucket).
            return kind == FactKind.Service || kind == FactKind.Dependency ? 1 : 2;
        }
    }

    public static class FactKeys
    {
        public static string KindName(FactKind kind)
        {
            switch (kind)
            {
                case FactKind.Service: return "service";
                case FactKind.Dependency: return "dependency";
                case FactKind.Edge: return "edge";
                case FactKind.Alias: return "alias";
                case FactKind.Seen: return "seen";
                case FactKind.Retire: return "retire";
                case FactKind.Revive: return "revive";
                default: throw new ArgumentOutOfRangeException("kind", kind, "Unknown fact kind.");
            }
        }

        /// <summary>
        /// The canonical key: kind, the grid, then the fields with '%' and '|'
        /// escaped, joined by '|'.
        /// </summary>
        public static string Key(Guid grid, FactKind kind, IEnumerable<string> fields)
        {
            var parts = new List<string> { KindName(kind), Guids.N(grid) };
            // The Utf8.Bytes call is there only for its check, and its result is dropped. Escaping
            // '%' before '|' keeps the escape reversible: "a|b" becomes "a%7Cb", and a literal
            // "%7C" becomes "%257C".
            foreach (string field in fields) { Utf8.Bytes(field); parts.Add(Escape(field)); }
            return string.Join("|", parts);
        }

        public static ulong Fnv1a64(string text)
        {
            // This is the standard 64-bit FNV-1a offset basis and prime, applied to the strict
            // UTF-8 bytes. An unpaired surrogate throws instead of hashing as a replacement
            // character.
            ulong hash = 14695981039346656037UL;
            foreach (byte b in new UTF8Encoding(false, true).GetBytes(text))
                unchecked { hash = (hash ^ b) * 1099511628211UL; }
            return hash;
        }

        internal static bool IsSubjectKeyOf(string key, Guid grid)
        {
            // Escaped fields never contain a raw '|', so splitting gives back the original parts:
            // "edge|<grid>|a|b" has 4 parts, kind and grid plus two fields.
            string[] parts = key.Split(new char[] { '|' });
            // A node key has one field after the grid, an edge key two.
            int expected = parts[0] == "service" || parts[0] == "dependency" ? 1 :
                           parts[0] == "edge" ? 2 : -1;
            // A node key must have exactly 3 parts and an edge key 4. Any other kind, including a
            // membership key, returns false.
            return expected > 0 && parts.Length == expected + 2 &&
                   string.Equals(parts[1], Guids.N(grid), StringComparison.Ordinal) &&
                   parts.Skip(2).All(p => p.Length > 0);
        }

        private static string Escape(string field) { return field.Replace("%", "%25").Replace("|", "%7C"); }
    }
}
