/*
 * Publishes a summary of the grid's phantom facilities to the Assistant as situational context.
 * Update runs on an interval and builds a signature from Collect, with durations floored to whole
 * minutes. It calls MarkChanged only when that signature differs from the previous one.
 * GetContextContent builds the shown text from the same collection with exact durations. OnEnable
 * finds the diagnostics manager if none is set and resets the signature and timer, so the first
 * Update after enabling always marks a change.
 */
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// Lets users ask the Assistant about the grid's phantom services without seeing a line
    /// change on every telemetry burst. The summary is checked on an interval and
    /// announced only when its set of findings changes.
    /// </summary>
    public class PhantomContextProvider : SituationalContextProvider, IUpdateBehaviour
    {
        [Tooltip("Service diagnostics manager. Auto-discovered if null.")]
        public ServiceDiagnosticsManagerControl ServiceDiagnostics;

        /// <summary>Recalculation cadence in seconds.</summary>
        public float RefreshIntervalSeconds = 2f;

        /// <summary>
        /// The summary's ReasonFor (used by Collect) and Build (used by GetContextContent) come
        /// from this one instance.
        /// </summary>
        private readonly PhantomSummary _summary = new(PhantomInferencePipeline.WatchedPeriod);
        /// <summary>
        /// Null until the first refresh; string.Join never returns null, so the first comparison
        /// always differs.
        /// </summary>
        private string _lastSignature;
        private float _nextRefreshTime;

        public override string Key => "phantoms";

        // Service and facility names come from captured trace attributes: untrusted text.
        public override bool CarriesThirdPartyText => true;

        public override int Priority => 10;

        protected override void OnEnable()
        {
            base.OnEnable();

            if (ServiceDiagnostics == null)
            {
                ServiceDiagnostics = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(forceActiveInHierarchy: false);
            }

            _lastSignature = null;
            _nextRefreshTime = 0f;
        }

        public void Update()
        {
            if (Time.unscaledTime < _nextRefreshTime)
            {
                return;
            }

            // The interval is clamped to at least half a second: a setting of 0 waits 0.5 s, and 2
            // waits 2 s.
            _nextRefreshTime = Time.unscaledTime + Mathf.Max(0.5f, RefreshIntervalSeconds);

            // Findings appear in snapshot order, so a reordered snapshot also counts as a change.
            var signature = string.Join("|", Collect(wholeMinutes: true)
                .Select(p => p.Name + ":" + p.Reason));

            if (signature == _lastSignature)
            {
                return;
            }

            _lastSignature = signature;
            MarkChanged();
        }

        protected override string GetContextContent()
        {
            // Durations here are not floored, so the text can be finer than the signature that
            // triggered it.
            return _summary.Build(Collect(wholeMinutes: false));
        }

        // -------------------------------------------------------------------------
        // Collection
        // -------------------------------------------------------------------------

        private IReadOnlyCollection<PhantomFinding> Collect(bool wholeMinutes)
        {
            var findings = new List<PhantomFinding>();
            // Without a manager the list is empty and the signature becomes the empty string.
            if (ServiceDiagnostics == null)
            {
                return findings;
            }

            var snapshot = ServiceDiagnostics.FacilitiesSnapshot();
            foreach (var target in snapshot)
            {
                if (target == null)
                {
                    continue;
                }

                var facility = target.GetComponent<ServiceFacilityControl>();
                if (facility == null || !facility.IsPhantom)
                {
                    continue;
                }

                var tags = facility.Tags;
                // The first tag names the finding; with no tags the GameObject's name is used.
                var name = tags != null && tags.Length > 0 ? tags[0] : target.name;
                var since = facility.Standing?.For(PhantomStanding.Now);
                // For example, 3.9 minutes becomes 3 minutes, so the signature changes once a
                // minute, not every second.
                if (wholeMinutes && since.HasValue)
                {
                    // Ticking seconds are not context changes; findings are communicated in whole minutes.
                    since = System.TimeSpan.FromMinutes(System.Math.Floor(since.Value.TotalMinutes));
                }

                findings.Add(new PhantomFinding(
                    name,
                    _summary.ReasonFor(tags, since)));
            }

            return findings;
        }
    }
}
