using System;
using System.Collections.Generic;
using IF.Unity.Diagnostics.Scripts.Layout;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Inputs:
    /// - the main thread, the only thread that creates or destroys Unity objects;
    /// - the placements the server-owned pipeline hands out for every tracked facility.
    ///
    /// Guarantees:
    /// - a placed node is visible and a node the record no longer places is hidden; only a node
    ///   the pipeline retires is destroyed, through the retire callback;
    /// - a placement that moves a visible node is interpolated from where the node stands rather
    ///   than snapped;
    /// - a move of a shown node someone stands on is held by the planner, and released once the
    ///   platform empties.
    /// </summary>
    public class ServerLayoutPositionApplierControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        /// <summary>
        /// Every animated move takes 800 ms from its start time, however far the node travels.
        /// </summary>
        private const long MoveDurationMs = 800;

        private readonly Dictionary<string, GameObject> _nodes = new(StringComparer.Ordinal);

        // (from, target, started). The moment travels with the move, so a move that spans a
        // couple of frames still ends on its own schedule.
        private readonly Dictionary<string, (Vector3 From, Vector3 To, long StartedMs)> _moving = new(StringComparer.Ordinal);

        private readonly List<NodePlacement> _apply = new();
        private readonly List<string> _newlyHeld = new();
        private readonly List<string> _released = new();
        private readonly List<string> _retire = new();
        private readonly List<string> _finished = new();
        private readonly List<ServerGridReadoutEntry> _entries = new();
        private readonly ReadoutDebounce _readout = new();
        private readonly IMonotonicClock _mono = new StopwatchMonotonicClock();
        private Transform _graphNodes;
        private Func<bool> _delayMovingOccupiedPlatforms;
        private ILogger _logger;
        private Func<string, bool> _isOccupied;
        private Action<string> _retireFacility;
        private Func<long> _utcNowMs;

        public ServerOwnedGridPipeline Pipeline { get; private set; }

        public ServerLayoutPlacementPlanner Planner => Pipeline?.Planner;

        // `graphNodes` is the parent every facility is parented under, so positions in graph
        // units are turned into world positions through it. `delayMovingOccupiedPlatforms` is
        // read every frame so the checkbox toggles the behaviour without re-initializing the
        // pipeline.
        public void Initialize(
            ServerOwnedGridPipeline pipeline,
            Transform graphNodes,
            Func<bool> delayMovingOccupiedPlatforms,
            ILogger logger,
            Action<string> retireFacility,
            Func<long> utcNowMs = null)
        {
            Pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
            _graphNodes = graphNodes;
            _delayMovingOccupiedPlatforms = delayMovingOccupiedPlatforms;
            _logger = logger;
            // The method group is stored once, so one delegate instance is reused every frame
            // instead of a new one per call.
            _isOccupied = IsOccupied;
            _retireFacility = retireFacility;
            _utcNowMs = utcNowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        public void Track(string nodeId, GameObject node)
        {
            if (Pipeline is null || string.IsNullOrEmpty(nodeId) || node == null)
            {
                return;
            }

            _nodes[nodeId] = node;
            Pipeline.Track(nodeId);
            _readout.MarkDirty();
            // Changes are applied straight away, so a node that already has a table position is
            // placed in the same frame it is tracked.
            ApplyPendingChanges();
        }

        public void Untrack(string nodeId)
        {
            if (Pipeline is null || string.IsNullOrEmpty(nodeId))
            {
                return;
            }

            // Also the one place that takes a node's move out from under it. Without this a move
            // scheduled for a facility that leaves mid-flight keeps writing a Transform through
            // AdvanceMoves, on a GameObject that has already been disposed.
            _nodes.Remove(nodeId);
            _moving.Remove(nodeId);
            Pipeline.Untrack(nodeId);
            _readout.MarkDirty();
        }

        /// <summary>
        /// Untrack runs first, so passing the same id for old and new still leaves the node tracked
        /// under the new GameObject.
        /// </summary>
        public void Retrack(string oldNodeId, string newNodeId, GameObject node)
        {
            Untrack(oldNodeId);
            Track(newNodeId, node);
        }

        public void MarkReadoutDirty() => _readout.MarkDirty();

        public void Update()
        {
            // The order matters. Placements are applied before moves advance, so a new target
            // starts moving this frame. Retirement runs after moves, so a retired node's move is
            // removed by Untrack.
            ApplyPendingChanges();
            AdvanceMoves();
            RetireVacated();
            PrintReadout();
        }

        private void PrintReadout()
        {
            ServerGridRecord displayed = Pipeline?.Displayed;
            if (displayed is null)
            {
                return;
            }

            // Readout timing uses the monotonic clock, while moves use the UTC clock, so
            // wall-clock jumps do not affect how often the readout is logged.
            long now = _mono.NowMs;
            if (!_readout.Due(now))
            {
                return;
            }

            _entries.Clear();
            IReadOnlyCollection<string> held = Pipeline.Planner.Held;
            foreach (KeyValuePair<string, GameObject> pair in _nodes)
            {
                GameObject facility = pair.Value;
                if (facility == null)
                {
                    continue;
                }

                // Back into NEUTRAL co-ordinates, because that is what the server wrote.
                Vector3 local = _graphNodes != null
                    ? _graphNodes.InverseTransformPoint(facility.transform.position)
                    : facility.transform.position;

                // Null when the facility has no visual to ask.
                ServerNodeLook? look = facility.TryGetComponent(out GenericFacilityControl visual)
                    ? visual.ServerLook
                    : null;

                _entries.Add(new ServerGridReadoutEntry(
                    pair.Key,
                    NeutralLayoutPosition.FromUnity(local),
                    facility.activeSelf,
                    Contains(held, pair.Key),
                    look?.ToString()));
            }

            // Whether any move is still in flight is passed on, and the debounce uses it when
            // deciding whether to emit.
            string readout = _readout.Take(ServerGridReadout.Format(displayed, _entries), now, _moving.Count > 0);
            if (readout is not null)
            {
                _logger?.LogInformation("{LayoutReadout}", readout);
            }
        }

        /// <summary>
        /// This is a linear ordinal scan. The held collection is only typed as IReadOnlyCollection,
        /// so no set lookup is available.
        /// </summary>
        private static bool Contains(IReadOnlyCollection<string> set, string id)
        {
            foreach (string member in set)
            {
                if (string.Equals(member, id, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private void ApplyPendingChanges()
        {
            if (Pipeline is null)
            {
                return;
            }

            // Read on every frame, so the checkbox starts or stops the holding immediately.
            // Defaults to true when there is no reader.
            Pipeline.Planner.DelayMovingOccupiedPlatforms = _delayMovingOccupiedPlatforms is null || _delayMovingOccupiedPlatforms();

            if (!Pipeline.HasWork)
            {
                return;
            }

            // The planner fills these reused lists. They are only valid until the next call.
            Pipeline.Frame(_isOccupied, _apply, _newlyHeld, _released);

            if (_apply.Count > 0 || _newlyHeld.Count > 0 || _released.Count > 0)
            {
                _readout.MarkDirty();
            }

            // Node ids are passed through RichTextSafe with a limit of 128 characters before they
            // are logged.
            for (int i = 0; i < _newlyHeld.Count; i++) _logger?.LogInformation("[Layout] Holding the move of occupied node {NodeId}", RichTextSafe.LogValue(_newlyHeld[i], 128));
            for (int i = 0; i < _released.Count; i++) _logger?.LogInformation("[Layout] Released the held move of node {NodeId}", RichTextSafe.LogValue(_released[i], 128));

            for (int i = 0; i < _apply.Count; i++)
            {
                ApplyPlacement(_apply[i]);
            }
        }

        // Retires every node the pipeline hands back. The pipeline hands back only what is clear
        // of every agent, so nothing is destroyed out from under one.
        private void RetireVacated()
        {
            if (Pipeline is null || Pipeline.Retiring.Count == 0)
            {
                return;
            }

            // The same occupancy test used for holding decides which retiring nodes are clear.
            Pipeline.TakeRetirements(_isOccupied, _retire);

            if (_retire.Count > 0)
            {
                _readout.MarkDirty();
            }

            for (int i = 0; i < _retire.Count; i++)
            {
                string nodeId = _retire[i];
                // The retire callback runs before Untrack, while the node is still in _nodes and
                // its GameObject is still registered here.
                _retireFacility?.Invoke(nodeId);
                Untrack(nodeId);
            }
        }

        // One occupancy answer drives both the hold and the retirements.
        private bool IsOccupied(string nodeId)
        {
            // A node that is not tracked, is destroyed, or has no GenericFacilityControl counts as
            // unoccupied. Such nodes are never held and can always be retired.
            return _nodes.TryGetValue(nodeId, out GameObject node)
                   && node != null
                   && node.TryGetComponent(out GenericFacilityControl visual)
                   && visual.IsOccupied;
        }

        private void ApplyPlacement(NodePlacement placement)
        {
            // A placement for an id with no live GameObject is dropped. The source has already
            // recorded it as reported, so it is not sent again until the position changes.
            if (!_nodes.TryGetValue(placement.NodeId, out GameObject node) || node == null)
            {
                return;
            }

            if (!placement.IsPlaced)
            {
                _moving.Remove(placement.NodeId);

                // Vanishing: hidden in place. A node this monitor never placed is already hidden.
                if (node.activeSelf)
                {
                    node.SetActive(false);
                }

                return;
            }

            Vector3 target = placement.LocalPosition;

            // Only a visible node is animated. Without a graph parent there is no local frame, so
            // the node is placed directly.
            if (node.activeSelf && _graphNodes != null)
            {
                Vector3 current = _graphNodes.InverseTransformPoint(node.transform.position);

                if (current != target)
                {
                    // The move's start is the placement's display time, not the current time. A
                    // placement whose display time is already in the past starts partway through
                    // its 800 ms, or already finished.
                    _moving[placement.NodeId] = (current, target, placement.EffectiveDisplayMs);
                    // The first step is written at once, so the node moves in the same frame the
                    // placement is applied.
                    WriteMove(placement.NodeId, node, _utcNowMs());
                    return;
                }
            }

            // A brand-new node, a reappearing one, or one already at its target: it is put there
            // directly and shown.
            _moving.Remove(placement.NodeId);

            node.transform.position = ToWorld(target);

            if (!node.activeSelf)
            {
                node.SetActive(true);
            }
        }

        // Advances every in-flight move toward its target. A node whose target is replaced
        // mid-flight simply starts a new move from its current position.
        private void AdvanceMoves()
        {
            if (_moving.Count == 0)
            {
                return;
            }

            long now = _utcNowMs();

            _finished.Clear();
            // The loop walks a copy of the keys because WriteMove and the else branch both remove
            // entries from _moving.
            _finished.AddRange(_moving.Keys);

            for (int i = 0; i < _finished.Count; i++)
            {
                string nodeId = _finished[i];

                if (_nodes.TryGetValue(nodeId, out GameObject node) && node != null)
                {
                    WriteMove(nodeId, node, now);
                }
                else
                {
                    _moving.Remove(nodeId);
                }
            }
        }

        private void WriteMove(string nodeId, GameObject node, long now)
        {
            (Vector3 from, Vector3 to, long startedMs) = _moving[nodeId];

            // Progress over a fixed move duration, measured from the moment the move started.
            float t = PlacementTransition.Progress(startedMs, now, MoveDurationMs);

            node.transform.position = ToWorld(Vector3.Lerp(from, to, t));

            // A finished move is removed only after its final position has been written, so the
            // node ends exactly on its target.
            if (t >= 1f)
            {
                _moving.Remove(nodeId);
            }
        }

        private Vector3 ToWorld(Vector3 local)
        {
            return _graphNodes != null ? _graphNodes.TransformPoint(local) : local;
        }
    }
}
