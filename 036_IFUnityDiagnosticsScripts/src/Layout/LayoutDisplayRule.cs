#nullable enable

using System.Collections.Generic;
using IF.APM.Layout;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Selects the record to display from the accepted retained set: the greatest record whose
    /// effective display instant has arrived, by effective display instant, with the fixed
    /// fact offset breaking an exact tie.
    /// </summary>
    public static class LayoutDisplayRule
    {
        /// <summary>
        /// Records whose display instant is still ahead of serverNowMs are skipped. A null or empty
        /// set, or one with no eligible record, gives null. Among records equal on both keys, the
        /// first one seen is kept.
        /// </summary>
        public static AcceptedLayoutRecord? Select(IEnumerable<AcceptedLayoutRecord> accepted, long serverNowMs)
        {
            if (accepted is null) return null;

            AcceptedLayoutRecord? chosen = null;
            foreach (var record in accepted)
            {
                if (record is null) continue;
                // The comparison is against server time, so callers must pass the offset-corrected
                // clock and not raw local time.
                if (record.EffectiveDisplayMs > serverNowMs) continue;
                if (chosen is null || Compare(record, chosen) > 0)
                    chosen = record;
            }
            return chosen;
        }

        /// <summary>
        /// Greater is later; equal effective display instant falls to the fixed fact offset,
        /// delivery-independent, which is what makes the selection deterministic across pods.
        /// </summary>
        public static int Compare(AcceptedLayoutRecord a, AcceptedLayoutRecord b)
        {
            // Example: records at display 1000/offset 7 and 1000/offset 9 tie on display time, so
            // offset 9 wins; a record at 1001 beats both whatever its offset.
            int byDisplay = a.EffectiveDisplayMs.CompareTo(b.EffectiveDisplayMs);
            if (byDisplay != 0) return byDisplay;
            return a.FactOffset.CompareTo(b.FactOffset);
        }
    }
}
