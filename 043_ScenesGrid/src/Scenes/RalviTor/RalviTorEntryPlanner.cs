using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Decides which span becomes the RalviTor "context" span when a trace is
    /// dropped into the 3D scene.
    ///
    /// The preference order is:
    ///  1. same trace as the tapped span, and it is the trace's root span
    ///     (no parent);
    ///  2. same trace as the tapped span, earliest start time; and
    ///  3. the tapped span itself, if it belongs to the trace and nothing
    ///     better exists.
    /// </summary>
    public class RalviTorEntryPlanner
    {
        /// <param name="traceId">The full trace id of the tapped span; entry planning
        /// is scoped strictly to this trace.</param>
        /// <param name="tapped">The span the user tapped; the production fallback.</param>
        /// <param name="stored">The whole data window, scoped internally to
        /// <paramref name="traceId"/>; pass whatever candidate spans are in hand.</param>
        /// <returns>The span to anchor on, or null when <paramref name="traceId"/>
        /// is empty or no span of that trace is available.</returns>
        public Span ChooseContextSpan(string traceId, Span tapped, IEnumerable<Span> stored)
        {
            if (string.IsNullOrEmpty(traceId))
            {
                // Unscoped: no candidate filtering is possible without knowing
                // which trace to scope to.
                return null;
            }

            // Null stored input is treated as empty, and null entries are dropped before matching;
            // trace ids compare with ordinal string equality.
            var sameTrace = (stored ?? Enumerable.Empty<Span>())
                .Where(s => s != null && s.TraceId == traceId)
                .ToList();

            // 1. The trace's root span (no parent) wins outright:
            //    it is the natural anchor for a trace-scoped RalviTor view, and
            //    no other selection rule (start time, or the tapped span itself)
            //    is allowed to override it.
            var rootSpan = sameTrace.FirstOrDefault(s => string.IsNullOrEmpty(s.ParentSpanId));
            if (rootSpan != null)
            {
                return rootSpan;
            }

            // 2. No root span was captured (e.g. truncated window), but the
            //    trace still has spans — prefer the earliest span start time
            //    within this trace, regardless of which span was tapped.
            var earliestSameTrace = sameTrace.OrderBy(s => s.StartTime).FirstOrDefault();
            if (earliestSameTrace != null)
            {
                return earliestSameTrace;
            }

            // 3. No stored span belongs to this trace at all: fall back to the
            //    tapped span, still scoped strictly to this traceId (never an
            //    unrelated span carried over from another trace).
            return tapped != null && tapped.TraceId == traceId ? tapped : null;
        }
    }
}
