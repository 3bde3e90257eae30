using System;
using System.Collections.Generic;
using IF.APM.Identity;
using IF.APM.Topology;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// Puts spans back in scan order (start time, then span id, then trace id, as the graph builder takes them): a
    /// span is held until one has been seen that started the lateness allowance after it, then released oldest
    /// first. A span before one already released is too late and is dropped (counted in <see cref="LateDropped"/>).
    /// </summary>
    public sealed class SpanReorderBuffer
    {
        private readonly TimeSpan _lateness;
        private readonly List<SpanObservation> _held = new List<SpanObservation>();
        private DateTimeOffset? _newest;
        private SpanPosition _released;

        public SpanReorderBuffer(TimeSpan lateness) => _lateness = lateness;

        public int Pending => _held.Count;
        public long LateDropped { get; private set; }

        public IEnumerable<SpanObservation> Push(SpanObservation observation)
        {
            if (observation == null) return Array.Empty<SpanObservation>();
            if (_released != null && Position(observation).CompareTo(_released) < 0)
            {
                LateDropped++;
                return Array.Empty<SpanObservation>();
            }
            var at = _held.FindLastIndex(s => Position(s).CompareTo(Position(observation)) <= 0) + 1;
            _held.Insert(at, observation);
            if (!_newest.HasValue || observation.StartTime > _newest.Value) _newest = observation.StartTime;
            return Release(_newest.Value - _lateness);
        }

        /// <summary>Releases everything held, oldest first.</summary>
        public IEnumerable<SpanObservation> Flush() => Release(DateTimeOffset.MaxValue);

        private List<SpanObservation> Release(DateTimeOffset upTo)
        {
            var count = 0;
            while (count < _held.Count && _held[count].StartTime <= upTo) count++;
            var released = _held.GetRange(0, count);
            _held.RemoveRange(0, count);
            if (count > 0) _released = Position(released[count - 1]);
            return released;
        }

        private static SpanPosition Position(SpanObservation s) => new SpanPosition(s.StartTime, s.SpanId, s.TraceId);
    }
}
