using System;
using System.Diagnostics;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// Wall-clock instants that cannot step backwards - the evaluation clock.
    /// <para>
    /// Anchored to <see cref="DateTimeOffset.UtcNow"/> once and advanced by a stopwatch, so
    /// it does not follow steps of the system clock.
    /// </para>
    /// </summary>
    public sealed class MonotonicClock
    {
        private readonly DateTimeOffset _anchor = DateTimeOffset.UtcNow;
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();

        /// <summary>
        /// Stopwatch elapsed time only grows, so Now never goes backwards even if the system clock
        /// steps.
        /// </summary>
        public DateTimeOffset Now => _anchor + _elapsed.Elapsed;
    }
}
