using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// The identifiers that justify a verdict, in order and up to a cap, together with
    /// how many there were in all.
    /// </summary>
    public sealed class Witness
    {
        /// <summary>A witness with no identifiers.</summary>
        public static readonly Witness None = new Witness(Array.Empty<string>(), int.MaxValue);

        /// <summary>
        /// Creates a witness from identifiers, leaving out blanks and repeats and keeping
        /// at most <paramref name="cap"/> of them.
        /// </summary>
        public Witness(IEnumerable<string> ids, int cap)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            if (cap < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(cap), cap, "The cap must be at least one.");
            }

            // Blanks are dropped and repeats removed, and the ids are sorted ordinally before
            // capping. The kept ids are therefore the lowest ids in ordinal order, not the first
            // ones given. For example, five distinct ids with a cap of 2 keep the two lowest, and
            // the total is 5.
            var distinct = ids
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(i => i, StringComparer.Ordinal)
                .ToArray();

            Ids = distinct.Length > cap ? distinct.Take(cap).ToArray() : distinct;
            TotalCount = distinct.Length;
        }

        private Witness(int totalCount, IReadOnlyList<string> ids)
        {
            Ids = ids;
            TotalCount = totalCount;
        }

        /// <summary>Gets the identifiers kept, in order.</summary>
        public IReadOnlyList<string> Ids { get; }

        /// <summary>Gets how many identifiers there were, kept or left out.</summary>
        public int TotalCount { get; }

        /// <summary>Gets whether some identifiers were left out.</summary>
        public bool Truncated => TotalCount > Ids.Count;

        /// <summary>Rebuilds a witness from the identifiers kept and the total count.</summary>
        public static Witness Restore(IEnumerable<string> ids, int totalCount)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            // Restore accepts only well-formed input: it throws on blanks and on repeats instead
            // of dropping them, so a changed snapshot cannot be quietly repaired.
            var given = ids.ToArray();
            if (given.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("Witness ids cannot be blank.", nameof(ids));
            }

            // The kept ids are sorted here, so they are held in canonical order whatever order
            // they arrive in.
            var ordered = given
                .Distinct(StringComparer.Ordinal)
                .OrderBy(i => i, StringComparer.Ordinal)
                .ToArray();

            if (ordered.Length != given.Length)
            {
                throw new ArgumentException("A witness id appears twice.", nameof(ids));
            }

            if (totalCount < ordered.Length)
            {
                throw new ArgumentException("The total count cannot be less than the ids kept.", nameof(totalCount));
            }

            if (ordered.Length == 0 && totalCount == 0)
            {
                return None;
            }

            return new Witness(totalCount, ordered);
        }
    }
}
