using System;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    public static class StrainLineSelection
    {
        public const int DefaultMaxDrawn = 5;
        /// <summary>
        /// Changing either prefix stops WithCallerLine from recognising sender lines already stored
        /// under the old text.
        /// </summary>
        const string CallerLinePrefix = "Callers:";
        const string PublisherLinePrefix = "Publishers:";
        /// <summary>
        /// Senders named in the tooltip before the rest collapse into a count.
        /// </summary>
        public const int NamedSenders = 3;

        /// <summary>Top callers by idle, plus a remainder count. Pure.</summary>
        public static (System.Collections.Generic.IReadOnlyList<StrainLineCaller> drawn, int remaining) Choose(
            System.Collections.Generic.IReadOnlyList<StrainLineCaller> callers, int max = DefaultMaxDrawn)
        {
            if (callers == null || callers.Count == 0)
            {
                return (System.Array.Empty<StrainLineCaller>(), 0);
            }

            // A cap below one would draw nothing while still counting every caller as remaining.
            if (max < 1)
            {
                max = 1;
            }

            // Nulls are dropped before ranking, so remaining counts only real callers. Order is
            // least idle first, then busiest, then key by ordinal so equal callers keep a stable
            // order; a null key sorts as empty.
            var ranked = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(callers, c => c != null), c => c.IdleSeconds), c => c.OperationCount), c => c.Key ?? string.Empty, System.StringComparer.Ordinal));
            if (ranked.Count <= max)
            {
                return (ranked, 0);
            }

            // Example: eight callers with max 5 give five drawn and remaining 3.
            var drawn = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(ranked, max));
            return (drawn, ranked.Count - max);
        }

        /// <summary>"+N more caller(s)", empty when nothing overflowed.</summary>
        public static string DescribeRemainder(int remaining)
        {
            if (remaining > 0)
            {
                return "+" + remaining.ToString(System.Globalization.CultureInfo.InvariantCulture) + (remaining == 1 ? " more caller" : " more callers");
            }

            return string.Empty;
        }

        /// <summary>Senders of the dependency into this line's process, rendered for the tooltip.
        /// Empty when nobody has reported one (older data, or a non-ADX source): the line's normal
        /// tooltip is then unchanged. Pure.</summary>
        public static string DescribeSenders(System.Collections.Generic.IReadOnlyList<string> names, bool isQueue)
        {
            if (names == null || names.Count == 0)
            {
                return string.Empty;
            }

            // span.Name is whatever an emitter put there; on an ADX-backed line it reaches the tooltip as formatted rich text.
            var shown = string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(names, NamedSenders), n =>
            {
                var safe = IF.Unity.Engine.Scripts.RichTextSafe.Text(n, 64);
                // A name that comes back empty still takes a visible slot in the list.
                return safe.Length == 0 ? "(unnamed)" : safe;
            }));
            var line = (isQueue ? PublisherLinePrefix : CallerLinePrefix) + " " + shown;
            // Example: five names give "Callers: a, b, c, +2".
            return names.Count > NamedSenders ? line + ", +" + (names.Count - NamedSenders).ToString(System.Globalization.CultureInfo.InvariantCulture) : line;
        }

        /// <summary>Adds, replaces or removes the tags[1] sender line on an existing tag array.
        /// Pure, and the whole reason refreshing a line's tooltip never has to rebuild the
        /// graph's shared mesh to do it.</summary>
        public static string[] WithCallerLine(string[] tags, string line, string phantomTag)
        {
            if (tags == null || tags.Length == 0 || !System.Linq.Enumerable.Contains(tags, phantomTag))
            {
                // Not a line with callers attached (or a layout that never gave it a phantom slot):
                // leave it exactly as it was rather than invent a structure for it.
                return tags;
            }

            var existing = -1;
            // The search starts at 1, so tags[0] is never taken for a sender line.
            for (var i = 1; i < tags.Length; i++)
            {
                if (tags[i] != null && (tags[i].StartsWith(CallerLinePrefix, System.StringComparison.Ordinal) || tags[i].StartsWith(PublisherLinePrefix, System.StringComparison.Ordinal)))
                {
                    existing = i;
                    break;
                }
            }

            if (string.IsNullOrEmpty(line))
            {
                // Removing rebuilds the array without that index; with no sender line present the
                // same array comes back.
                return existing < 0 ? tags : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(tags, (_, i) => i != existing));
            }

            // An unchanged line returns the same array instance.
            if (existing >= 0 && string.Equals(tags[existing], line, System.StringComparison.Ordinal))
            {
                return tags;
            }

            // An existing sender line is overwritten in place; a new one goes after the last tag.
            var updated = new string[existing >= 0 ? tags.Length : tags.Length + 1];
            Array.Copy(tags, updated, tags.Length);
            updated[existing >= 0 ? existing : tags.Length] = line;
            return updated;
        }
    }
}
