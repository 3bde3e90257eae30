using System.Collections.Generic;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Enter/exit tracking for proximity scans that report their hits every frame. A behaviour
    /// applies the first time it is detected and reverts only once a scan stops detecting it, so a
    /// tick between scans re-detects the same behaviours instead of re-firing enter events, and
    /// what they set before does not accumulate.
    /// </summary>
    public class ProximityScanSet<T> where T : class
    {
        /// <summary>
        /// _applied persists across scans; _detected only holds the current scan.
        /// </summary>
        private readonly HashSet<T> _applied = new HashSet<T>();
        private readonly HashSet<T> _detected = new HashSet<T>();

        public int AppliedCount => _applied.Count;

        public bool IsApplied(T item) => item != null && _applied.Contains(item);

        /// <summary>
        /// Starts a scan. Detected items are recorded until EndScan reports what departed.
        /// </summary>
        public void BeginScan() => _detected.Clear();

        /// <summary>
        /// True when the detected item is not applied and should be applied this scan; call
        /// MarkApplied once it is. Detection is recorded regardless.
        /// </summary>
        public bool Detect(T item)
        {
            if (item == null)
            {
                return false;
            }

            _detected.Add(item);
            // True only on the first detection of a stay; it stays false until the item departs in
            // EndScan.
            return !_applied.Contains(item);
        }

        public void MarkApplied(T item)
        {
            if (item != null)
            {
                _applied.Add(item);
            }
        }

        /// <summary>
        /// Ends a scan and fills departed with the applied items that were not detected, dropping
        /// them from the applied set so they are detected again as enters on a return.
        /// </summary>
        public void EndScan(List<T> departed)
        {
            departed.Clear();

            foreach (var item in _applied)
            {
                if (!_detected.Contains(item))
                {
                    departed.Add(item);
                }
            }

            // Removal happens in a second pass because a HashSet cannot be changed while it is
            // being enumerated.
            foreach (var item in departed)
            {
                _applied.Remove(item);
            }
        }

        /// <summary>
        /// Fills released with items currently applied and clears both sets.
        /// </summary>
        public void ReleaseAll(List<T> released)
        {
            released.Clear();

            foreach (var item in _applied)
            {
                released.Add(item);
            }

            _applied.Clear();
            // Clearing _detected as well means the next scan starts with nothing applied, so every
            // item in range enters again.
            _detected.Clear();
        }
    }
}
