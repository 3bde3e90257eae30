using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>Remembers the last value shown, so a caller writes only when it changed.</summary>
    public sealed class ValueChangeTracker<T>
    {
        private bool _hasValue;
        private T _value;

        /// <summary>True (and stores it) when <paramref name="value"/> differs from the last one stored.</summary>
        public bool TryUpdate(T value)
        {
            if (_hasValue && EqualityComparer<T>.Default.Equals(_value, value)) return false;
            _value = value;
            _hasValue = true;
            return true;
        }
    }

    /// <summary>Opens at most once per interval: the first call opens, later ones once the interval has passed.</summary>
    public sealed class IntervalGate
    {
        private double? _openedAt;

        public IntervalGate(double seconds) => IntervalSeconds = seconds;

        public double IntervalSeconds { get; set; }

        public void Reset() => _openedAt = null;

        public bool TryOpen(double now)
        {
            if (_openedAt.HasValue && now - _openedAt.Value < IntervalSeconds) return false;
            _openedAt = now;
            return true;
        }
    }
}
