using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using IF.APM.Dto.Adx.Data;
using IF.APM.Identity;
using IF.APM.Inference;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using IF.Unity.UI.Growl.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// The phantom detector: inferring that a discovered node is a phantom, announcing
    /// what it finds, and putting the marker on that node.
    ///
    /// The enable flag in the preferences is read on every turn and every observed span,
    /// so a toggle made in the settings takes effect without a reload.
    /// </summary>
    public partial class PhantomDetectorControl : StrictMonoBehaviour
    {
        [Tooltip("Service diagnostics manager. Auto-discovered if null.")]
        public ServiceDiagnosticsManagerControl ServiceDiagnostics;

        private readonly PhantomPresentation _presentation = new();

        /// <summary>
        /// Reasons the detector has applied, keyed by node.
        /// </summary>
        private readonly Dictionary<string, PhantomReason> _applied = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the time a node was first marked; a later reason change keeps it.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _appliedSince = new(StringComparer.Ordinal);

        /// <summary>
        /// What the detector currently holds: each node it has marked, the reason and
        /// since when, copied so a holder cannot reach the marks themselves.
        /// </summary>
        public IReadOnlyList<NodeClientState> Findings()
        {
            var findings = new List<NodeClientState>(_applied.Count);
            foreach (var mark in _applied)
            {
                // A node without a start time is left out rather than reported with a made-up one.
                if (_appliedSince.TryGetValue(mark.Key, out var appliedAt))
                {
                    findings.Add(new NodeClientState(mark.Key, mark.Value.ToString(), appliedAt));
                }
            }
            return findings;
        }

        private PreferencesManagerControl _prefs;
        private ILogger _logger;

        private PhantomInferencePipeline _pipeline;
        private PhantomGridBinding _grid;

        private readonly YieldInstruction _betweenTurns = new WaitForSeconds(1f);
        private readonly MonotonicClock _clock = new();

        private bool _reportedIncomplete;

        // -------------------------------------------------------------------------
        // Unity lifecycle
        // -------------------------------------------------------------------------

        protected override void OnEnable()
        {
            base.OnEnable();

            _logger = this.GetLogger();
            _prefs = this.GetSingleInstanceComponent<PreferencesManagerControl>(forceActiveInHierarchy: true);

            if (ServiceDiagnostics == null)
            {
                ServiceDiagnostics = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(forceActiveInHierarchy: false);
            }

            if (ServiceDiagnostics == null)
            {
                _logger.LogWarning("[PhantomDetector] ServiceDiagnosticsManagerControl not found; detector inactive.");
                return;
            }

            // A server-owned grid gets its node states from the server; the detector only
            // builds a pipeline when the client infers them, and a facility identity exists.
            FacilityIdentity identity = null;
            // identity is captured inside the factory, so it is set only when a pipeline was
            // built.
            _pipeline = ServerOwnedGridPolicy.ClientStateInferenceOrNull(
                ServiceDiagnostics.ServerOwnedGrid, () =>
                {
                    identity = ServiceDiagnostics.Identity;
                    return identity != null ? NewPipeline(identity) : null;
                });
            if (_pipeline == null)
            {
                if (ServiceDiagnostics.ServerOwnedGrid)
                {
                    _logger.LogInformation("[PhantomDetector] Server-owned grid: node states come from the server; detector off.");
                    return;
                }

                _logger.LogWarning("[PhantomDetector] No facility identity yet; detector inactive until a grid resolves.");
                return;
            }

            // The pending placeholder is never treated as a move, so the first real grid id is not
            // a rebind.
            _grid = new PhantomGridBinding("grid:pending", identity.GridId);
            ServiceDiagnostics.SpanObserved += OnSpanObserved;
            StartCoroutine(Turns());
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // The grid's scope is gone with it: a detector that comes back has no history
            // to compare against, and the next turn makes fresh judgments.
            if (ServiceDiagnostics != null)
            {
                ServiceDiagnostics.SpanObserved -= OnSpanObserved;
            }

            // Dropping the pipeline makes IsEnabled false, so a late span or turn does nothing.
            _pipeline = null;
            _applied.Clear();
            _appliedSince.Clear();
            _reportedIncomplete = false;
        }

        // -------------------------------------------------------------------------
        // Driving
        // -------------------------------------------------------------------------

        /// <summary>
        /// Whether this turn does anything at all: off unless the setting is on, and a facility and its pipeline
        /// exist.
        /// </summary>
        private bool IsEnabled()
        {
            if (_prefs == null || _prefs.Value == null)
            {
                return false;
            }
            if (!_prefs.Value.PhantomDetectionEnabled)
            {
                return false;
            }
            if (ServiceDiagnostics == null)
            {
                return false;
            }
            return _pipeline != null;
        }

        /// <summary>
        /// One turn per second, off the main thread. The pipeline is read only here, on that thread.
        /// </summary>
        private IEnumerator Turns()
        {
            // Runs until the coroutine stops with the component; a disabled setting just skips
            // turns.
            while (true)
            {
                yield return _betweenTurns;

                if (!IsEnabled())
                {
                    continue;
                }

                // The facility can have moved to another grid between scans.
                RebindIfTheGridChanged();

                // Copied so a rebind during the background pump cannot swap the pipeline under it.
                var pipeline = _pipeline;
                var now = _clock.Now;
                yield return this.RunAsyncInCoroutine(
                    Task.Run(() => pipeline.Pump(now)),
                    scan =>
                    {
                        if (scan != null)
                        {
                            Apply(scan.Value);
                        }
                    },
                    ex => Debug.LogException(ex));
            }
        }

        private void RebindIfTheGridChanged()
        {
            var identity = ServiceDiagnostics.Identity;
            // identity.GridId is read without a null check; RebindIfTheGridChanged only runs after
            // IsEnabled confirmed a pipeline exists.
            if (!_grid.MovedTo(identity.GridId, _logger))
            {
                return;
            }

            // Another grid can be opened without ever reaching OnDisable. Drop the old
            // marks before binding so they cannot leak into the new grid.
            foreach (var queueKey in new List<string>(_applied.Keys))
            {
                // Not announced: a grid switch is not a resolution the user needs to hear about.
                Clear(queueKey, resolved: true, announce: false);
            }

            _pipeline = NewPipeline(identity);
        }

        private static PhantomInferencePipeline NewPipeline(FacilityIdentity identity)
        {
            var gridId = identity.GridId;
            var resolver = identity.Resolver;
            // The pipeline caps its intake and reports the sightings it turned away as incomplete.
            const int liveScanEventCap = 50_000;
            return new PhantomInferencePipeline(
                gridId,
                resolver,
                maxSpans: liveScanEventCap,
                watchedPeriod: PhantomInferencePipeline.WatchedPeriod);
        }

        private void OnSpanObserved(Span span)
        {
            if (span == null || !IsEnabled())
            {
                return;
            }

            var observation = SpanObservations.From(span);
            if (observation != null)
            {
                // Submitted from the span event's thread; the pipeline is pumped only on the turn
                // thread.
                _pipeline.Submit(observation, _clock.Now, span.IsReplay(), span);
            }
        }

        // -------------------------------------------------------------------------
        // Marking, on the main thread
        // -------------------------------------------------------------------------

        private void Apply(PhantomScan scan)
        {
            // Resolutions are handled before marks, so a node resolved in this scan is no longer
            // in _applied when its mark is processed.
            ReportCompleteness(scan);
            ReportResolutions(scan);
            ResolveFindings(scan);

            foreach (var mark in scan.Marks)
            {
                if (!mark.Reason.HasValue)
                {
                    // A node judged without a reason is cleared; it counts as resolved only
                    // when the judgment was not left pending.
                    Guarded(() => Clear(mark.NodeId, resolved: !mark.NotYetJudged.HasValue, announce: true));
                    continue;
                }

                Guarded(() => Mark(scan, mark, mark.Reason.Value));
            }
        }

        /// <summary>
        /// One failing node must not stop the rest of the scan from being applied.
        /// </summary>
        private static void Guarded(Action apply)
        {
            try
            {
                apply();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Writes one log line per verdict the scan landed.
        /// </summary>
        private void ReportResolutions(PhantomScan scan)
        {
            foreach (var resolution in scan.Resolutions)
            {
                resolution.WriteTo(_logger);
            }
        }

        private void ResolveFindings(PhantomScan scan)
        {
            foreach (var resolution in scan.Resolutions)
            {
                Guarded(() =>
                {
                    if (ServiceDiagnostics.ResolveConsumerPhantom(
                        resolution.QueueKey,
                        resolution.Source as Span))
                    {
                        // Removed only when the consumer phantom was actually resolved on screen.
                        _applied.Remove(resolution.QueueKey);
                        _appliedSince.Remove(resolution.QueueKey);
                    }
                });
            }
        }

        /// <summary>
        /// An incomplete scan is said once, not once per turn, until a scan is complete again.
        /// Marks already on the node survive such a turn; it only says its findings are not
        /// the grid's whole picture.
        /// </summary>
        private void ReportCompleteness(PhantomScan scan)
        {
            if (scan.IsComplete)
            {
                _reportedIncomplete = false;
                return;
            }

            if (_reportedIncomplete)
            {
                return;
            }

            _reportedIncomplete = true;
            _logger.LogWarning(
                "[PhantomDetector] The scan did not see every span (cap refusals {Refused}, outside window {Outside}); phantom state is incomplete for this grid.",
                _pipeline.RefusedByCap, _pipeline.OutsideWindow);
        }

        private void Mark(PhantomScan scan, PhantomMark mark, PhantomReason reason)
        {
            // An unchanged reason only refreshes the evidence when the node still shows it.
            var newReason = !_applied.TryGetValue(mark.NodeId, out var applied) || applied != reason;
            // When the node no longer shows the evidence, it falls through and the marker is shown
            // again.
            if (!newReason && ServiceDiagnostics.RefreshPhantomEvidence(mark.NodeId)) return;

            var stateTag = _presentation.StateTagFor(reason);
            if (stateTag == null) return;

            // Nothing is recorded unless the marker was shown, so a failed show is retried on the
            // next turn.
            if (!TryShow(scan, mark, reason, stateTag)) return;

            _applied[mark.NodeId] = reason;
            // The first time is kept across reason changes.
            if (!_appliedSince.ContainsKey(mark.NodeId)) _appliedSince[mark.NodeId] = DateTimeOffset.UtcNow;
            // Only a new or changed reason notifies, so a re-shown marker stays silent.
            if (newReason) GrowlPhantom(mark.NodeId);
        }

        private void Clear(string nodeId, bool resolved, bool announce)
        {
            var hadReason = _applied.Remove(nodeId);
            _appliedSince.Remove(nodeId);

            // A resolved consumer phantom is removed where it is shown; otherwise a node
            // this detector marked is demoted.
            if (resolved && ServiceDiagnostics.TryRemoveConsumerPhantom(nodeId, announce)) return;

            // A node this detector never marked is not demoted.
            if (!hadReason) return;

            ServiceDiagnostics.TryDemoteDependencyPhantom(nodeId, true);
        }

        /// <summary>
        /// Tells the user that a phantom has been found, when the marker is first shown or
        /// its reason changes.
        /// </summary>
        private void GrowlPhantom(string key)
        {
            var manager = this.GetSingleInstanceComponent<GrowlManagerControl>(false, forceActiveInHierarchy: true);
            if (manager != null)
            {
                manager.AddNotification(PhantomPresentation.FoundNotice(ServiceDiagnostics.DrawnName(key)));
            }
        }
    }
}
