using System;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Rate-limits the operator-readout diagnostics to at most one emission per interval,
    ///     coalescing any changes that arrive in between.
    ///     <para>Pure, so the timing contract is testable without MonoBehaviour.</para>
    /// </summary>
    public sealed class ReadoutDebounce
    {
        public const long MinIntervalMs = 1000;

        private bool _dirty;
        private long? _lastEmitMs;

        /// <summary>The last line returned by <see cref="Take"/>.</summary>
        private string? _lastLine;

        /// <summary>True while there are changes waiting on the interval.</summary>
        public bool IsDirty => _dirty;

        /// <summary>Marks the readout as having changes to report. Cheap — safe to call per element update.</summary>
        public void MarkDirty() => _dirty = true;

        /// <returns>True when <see cref="Take"/> should be called this frame.</returns>
        public bool Due(long nowMs)
        {
            // The first emission is never delayed; later ones wait at least 1000 ms.
            return _dirty && (!_lastEmitMs.HasValue || nowMs - _lastEmitMs.Value >= MinIntervalMs);
        }

        /// <summary>
        ///     Takes the single coalesced emission and returns the line to write, or null when it is
        ///     identical to the last line written and so carries no new information.
        /// </summary>
        /// <param name="line">The operator-readout line a write of this emission would produce.</param>
        /// <param name="stillChanging">True when more updates are already known to be pending.</param>
        public string? Take(string line, long nowMs, bool stillChanging)
        {
            // The interval restarts even when the line is a duplicate and returns null.
            _dirty = stillChanging;
            _lastEmitMs = nowMs;

            // Ordinal: readout lines carry ids and interval text.
            if (string.Equals(line, _lastLine, StringComparison.Ordinal))
                return null;

            _lastLine = line;
            return line;
        }
    }
}
