using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Limits a repeated notification per key to once per window. Suppressed repeats are counted
    ///     in <see cref="Suppressed"/>.
    /// </summary>
    public sealed class GrowlLimiter
    {
        public const long WindowMs = 60000;

        /// <summary>
        ///     Distinct keys remembered at once. Past the cap the map is reset, so memory stays bounded
        ///     over a long session and the growls resume.
        /// </summary>
        private const int MaxKeys = 4096;

        // Keys are case-sensitive tokens, so Ordinal keeps keys differing only in case apart.
        private readonly Dictionary<string, long> _last = new Dictionary<string, long>(StringComparer.Ordinal);

        public long Suppressed { get; private set; }

        public bool Allow(string key, long nowMs)
        {
            // A null key is treated as the empty key, so all null keys share one window.
            if (key == null) key = string.Empty;
            // The window is half-open: with the last growl at 0, the key is suppressed up to
            // 59,999 ms and allowed at 60,000.
            if (_last.TryGetValue(key, out var last) && nowMs - last < WindowMs)
            {
                Suppressed++;
                return false;
            }
            // Clearing forgets every window, so keys just suppressed may growl again at once after
            // the 4096th distinct key.
            if (_last.Count >= MaxKeys)
            {
                // Reset rather than evict one entry: eviction would need an ordering.
                _last.Clear();
            }
            _last[key] = nowMs;
            return true;
        }
    }
}
