/*
 * Produces a Markdown summary of the enclosing facility for the assistant's situational context
 * and signals when that summary should be rebuilt. OnEnable finds the facility; Update polls it
 * every refresh interval and calls MarkChanged only when operation count, error state, idle state
 * or outbound edge count differ from the last snapshot. GetContextContent builds the text on
 * demand: a heading from the first tag, a status line, a shortened operation count, and a sorted
 * list of distinct outbound connections. With no facility or no tags it returns null.
 */
using System.Linq;
using System.Text;
using IF.Unity.Assistant.Scripts;
using IF.Unity.UI.BindingFramework.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Supplies the AI with context about the currently visited service
    /// platform and its topology: status, operations, and connections.
    /// </summary>
    public class ServiceDataContextProvider : SituationalContextProvider
    {
        /// <summary>
        /// Polling adds up frame times, so at 60 frames per second a 5 second interval means a
        /// check about every 300 frames; the timer resets to zero, dropping any overshoot.
        /// </summary>
        [SerializeField]
        [Tooltip("Seconds between state checks for context refresh")]
        private float _refreshIntervalSeconds = 5f;

        public override string Key => "service:facility";

        public override int Priority => 10;

        public override string FriendlyName
        {
            get
            {
                if (_facility != null && _facility.Tags.Length > 0)
                {
                    // The first tag is the display name; with no tags the fallback "Service" is
                    // used.
                    return _facility.Tags[0];
                }

                return "Service";
            }
        }

        public override bool IsExclusiveLocation => true;

        private GenericFacilityControl _facility;
        private float _timeSinceLastRefresh;

        private long _lastOperationCount;
        private int _lastEdgeCount;
        private bool _lastHasError;
        private bool _lastIsIdle;

        protected override void OnEnable()
        {
            // Searches this object and then its parents; a null result turns Update and
            // GetContextContent into no-ops.
            _facility = GetComponentInParent<GenericFacilityControl>();
            base.OnEnable();
        }

        private void Update()
        {
            if (_facility == null)
            {
                return;
            }

            _timeSinceLastRefresh += Time.deltaTime;
            if (_timeSinceLastRefresh < _refreshIntervalSeconds)
            {
                return;
            }

            _timeSinceLastRefresh = 0f;

            var count = _facility.OperationCount;
            var hasError = _facility.ErrorNeon != null && _facility.ErrorNeon.activeSelf;
            // Idle is inclusive: 30 idle seconds against a 30 second limit already counts as idle.
            var isIdle = _facility.IdleSeconds >= _facility.MaxSecondsBeforeIdle;
            // The edge count comes from a manager on the facility itself, while the listed
            // connections come from edge components in its children.
            var edgeCount = CountOutboundEdges();

            // The snapshot starts at zero and false, so the first check raises a change only if
            // some value differs from those defaults.
            if (count != _lastOperationCount || hasError != _lastHasError ||
                isIdle != _lastIsIdle || edgeCount != _lastEdgeCount)
            {
                _lastOperationCount = count;
                _lastHasError = hasError;
                _lastIsIdle = isIdle;
                _lastEdgeCount = edgeCount;
                MarkChanged();
            }
        }

        protected override string GetContextContent()
        {
            if (_facility == null)
            {
                return null;
            }

            var tags = _facility.Tags;
            if (tags == null || tags.Length == 0)
            {
                return null;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"## Current Service: {tags[0]}");
            sb.AppendLine();

            if (tags.Length > 1)
            {
                sb.AppendLine($"**Tags:** {string.Join(", ", tags)}");
            }

            var hasError = _facility.ErrorNeon != null && _facility.ErrorNeon.activeSelf;
            var isIdle = _facility.IdleSeconds >= _facility.MaxSecondsBeforeIdle;
            string status;
            // Error outranks idle, so a facility that is both shows only the error status.
            if (hasError)
            {
                status = "Error (errors detected in last 5 min)";
            }
            else if (isIdle)
            {
                // The cast truncates, so 12.9 idle seconds reads as "12s".
                status = $"Idle ({(int)_facility.IdleSeconds}s since last activity)";
            }
            else
            {
                status = "Active";
            }

            sb.AppendLine($"**Status:** {status}");
            sb.AppendLine($"**Operations:** {FormatCount(_facility.OperationCount)}");

            var connections = GetOutboundConnections();
            if (connections.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### Connections");
                foreach (var conn in connections)
                {
                    // A target that is not instrumented is labelled a dependency.
                    var depLabel = conn.IsDependency ? " (dependency)" : "";
                    sb.AppendLine($"- Calls **{conn.Name}**{depLabel}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("You are standing on this service's platform in the Service Map. Ask about this service's health, connections, or role in the system.");

            return sb.ToString();
        }

        private int CountOutboundEdges()
        {
            if (_facility == null)
            {
                return 0;
            }

            var edgeManager = _facility.GetComponent<DirectedGraphEdgeManagerControl>();
            return edgeManager != null ? edgeManager.EdgeCount : 0;
        }

        private ConnectionInfo[] GetOutboundConnections()
        {
            if (_facility == null)
            {
                return System.Array.Empty<ConnectionInfo>();
            }

            // Edges without a target or marked orphaned are skipped, targets without tags are
            // dropped, edges reaching the same name are merged keeping the first one seen, and the
            // result is sorted by name with the default string comparer.
            return _facility.GetComponentsInChildren<DirectedGraphEdgeControl>()
                .Where(e => e != null && e.EndTarget != null && !e.IsOrphaned)
                .Select(e =>
                {
                    var targetFacility = e.EndTarget.GetComponent<GenericFacilityControl>();
                    if (targetFacility == null || targetFacility.Tags == null || targetFacility.Tags.Length == 0)
                    {
                        return null;
                    }

                    return new ConnectionInfo
                    {
                        Name = targetFacility.Tags[0],
                        IsDependency = !targetFacility.IsInstrumented
                    };
                })
                .Where(c => c != null)
                .Distinct(ConnectionInfoComparer.Instance)
                .OrderBy(c => c.Name)
                .ToArray();
        }

        /// <summary>
        /// Thresholds are strict and integer division truncates: 1000 prints "1000", 1999 prints
        /// "1K", 2,500,000 prints "2500K", 15,000,000 prints "15M" and 12,000,000,000 prints "12B".
        /// </summary>
        private static string FormatCount(long count)
        {
            if (count > 10000000000L)
            {
                return $"{count / 1000000000L}B";
            }

            if (count > 10000000L)
            {
                return $"{count / 1000000L}M";
            }

            if (count > 1000L)
            {
                return $"{count / 1000L}K";
            }

            return count.ToString();
        }

        private class ConnectionInfo
        {
            public string Name;
            public bool IsDependency;
        }

        /// <summary>
        /// Equality uses Name alone, so two connections to one name count as one even if their
        /// dependency flags differ; null names are equal and hash to 0.
        /// </summary>
        private class ConnectionInfoComparer : System.Collections.Generic.IEqualityComparer<ConnectionInfo>
        {
            public static readonly ConnectionInfoComparer Instance = new ConnectionInfoComparer();
            public bool Equals(ConnectionInfo x, ConnectionInfo y) => x?.Name == y?.Name;
            public int GetHashCode(ConnectionInfo obj) => obj?.Name?.GetHashCode() ?? 0;
        }
    }
}
