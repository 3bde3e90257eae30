/*
 * Monotonic milliseconds since construction, from a Stopwatch unaffected by wall-clock changes.
 */
using System.Diagnostics;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public sealed class StopwatchMonotonicClock : IMonotonicClock
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public long NowMs => _watch.ElapsedMilliseconds;
    }
}
