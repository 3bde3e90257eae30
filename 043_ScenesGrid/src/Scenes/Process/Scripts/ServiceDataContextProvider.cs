/*
 * Gives the assistant a live description of the service facility this component sits under.
 * OnEnable finds the parent GenericFacilityControl once, and that reference gates everything else.
 * Update polls the facility on a timer, compares four values with a stored snapshot and calls
 * MarkChanged when any of them moved. GetContextContent builds markdown from the facility's tags,
 * status, operation count and distinct outbound connections. GetMenuOptions offers a fixed set of
 * prompts, but only when the facility has at least one tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Provides context about the current service/facility the camera is hovering over.
    /// Reports service tags, dependency status, operation counts, and connectivity info.
    /// </summary>
    public class ServiceDataContextProvider : SituationalContextProvider, IUpdateBehaviour
    {
        /// <summary>
        /// Frame time is added up in Update, and a state check runs only once the total reaches
        /// this value; at 5 seconds that is about 300 frames at 60 fps.
        /// </summary>
        [SerializeField]
        [Tooltip("Seconds between state checks for context refresh")]
        private float _refreshIntervalSeconds = 5f;

        /// <summary>
        /// Resolved only in OnEnable; while null, Update does nothing, the content is null and the
        /// menu is empty.
        /// </summary>
        private GenericFacilityControl _facility;
        private float _timeSinceLastRefresh;
        /// <summary>
        /// Snapshot from the last check, starting at zero and false, so the first check that sees
        /// any operations, edges, error or idle state marks the context changed.
        /// </summary>
        private long _lastOperationCount;
        private int _lastEdgeCount;
        private bool _lastHasError;
        private bool _lastIsIdle;

        public override string Key => "service:facility";

        /// <summary>
        /// Service tag names are user-controlled (arbitrary strings the user can
        /// set on ServiceTag components in setup scenes), so they are treated as
        /// untrusted domain data when surfaced to the assistant.
        /// </summary>
        public override bool CarriesThirdPartyText => true;

        public override int Priority => 10; // Service-specific context

        /// <summary>
        /// Friendly name from the facility's first tag (e.g. "User Service"),
        /// falling back to "Service" — so the operator is asked "Use context
        /// from User Service?" per the AssistantPromptChip contract.
        /// </summary>
        public override string FriendlyName =>
            _facility != null && _facility.Tags.Length > 0 ? _facility.Tags[0] : "Service";

        public override bool IsExclusiveLocation => true;

        protected override void OnEnable()
        {
            // Looked up before base.OnEnable, so the facility reference is already in place for
            // whatever the base enable step does.
            _facility = GetComponentInParent<GenericFacilityControl>();
            base.OnEnable();
        }

        public void Update()
        {
            if (_facility == null) return;

            _timeSinceLastRefresh += Time.deltaTime;
            if (_timeSinceLastRefresh < _refreshIntervalSeconds) return;
            // Reset to zero rather than reduced by the interval, so any overshoot is dropped: a
            // 5.3 s total starts the next window at 0, not 0.3.
            _timeSinceLastRefresh = 0f;

            // Check if state changed
            var currentOpCount = _facility.OperationCount;
            // Uses the same error and idle tests as GetContextContent, so a change that would
            // alter the Status line also triggers a refresh; for example, IdleSeconds 30 against a
            // bar of 30 counts as idle.
            var currentHasError = _facility.ErrorNeon != null && _facility.ErrorNeon.activeSelf;
            var currentIsIdle = _facility.IdleSeconds >= _facility.MaxSecondsBeforeIdle;
            var currentEdgeCount = CountOutboundEdges();

            // All four snapshot values are replaced together, and MarkChanged runs once per check
            // however many of them differ.
            if (currentOpCount != _lastOperationCount ||
                currentHasError != _lastHasError ||
                currentIsIdle != _lastIsIdle ||
                currentEdgeCount != _lastEdgeCount)
            {
                _lastOperationCount = currentOpCount;
                _lastHasError = currentHasError;
                _lastIsIdle = currentIsIdle;
                _lastEdgeCount = currentEdgeCount;
                MarkChanged();
            }
        }

        protected override string GetContextContent()
        {
            if (_facility == null) return null;

            var tags = _facility.Tags;
            // With no first tag there is no name for the heading, so no context is produced.
            if (tags == null || tags.Length == 0) return null;

            var sb = new StringBuilder();
            sb.AppendLine("## Current Service: " + tags[0]);
            sb.AppendLine();

            // The first tag is already in the heading, so the full list is added only when there
            // are more tags.
            if (tags.Length > 1)
            {
                sb.AppendLine("**Tags:** " + string.Join(", ", tags));
            }

            var hasError = _facility.ErrorNeon != null && _facility.ErrorNeon.activeSelf;
            var isIdle = _facility.IdleSeconds >= _facility.MaxSecondsBeforeIdle;

            string statusStr;
            // Error wins over idle; idle seconds are truncated by the int cast, so 42.9 reads
            // "42s".
            if (hasError)
                statusStr = "Error (errors detected in last 5 min)";
            else if (isIdle)
                statusStr = "Idle (" + (int)_facility.IdleSeconds + "s since last activity)";
            else
                statusStr = "Active";

            sb.AppendLine("**Status:** " + statusStr);

            sb.AppendLine("**Operations:** " + FormatCount(_facility.OperationCount));

            var connections = GetOutboundConnections();
            if (connections.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### Connections");
                foreach (var conn in connections)
                {
                    // An end facility that is not instrumented is labelled as a dependency.
                    string depLabel = conn.IsDependency ? " (dependency)" : "";
                    sb.AppendLine("- Calls **" + conn.Name + "**" + depLabel);
                }
            }

            sb.AppendLine();
            sb.AppendLine("You are standing on this service's platform in the Service Map. Ask about this service's health, connections, or role in the system.");

            return sb.ToString();
        }

        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            // Checked first, so a provider with menus turned off returns empty even when its
            // facility is valid.
            if (!ContributesMenuOptions)
            {
                return Array.Empty<MenuOptionDescriptor>();
            }

            if (_facility == null || _facility.Tags == null || _facility.Tags.Length == 0)
            {
                return Array.Empty<MenuOptionDescriptor>();
            }

            var options = new List<MenuOptionDescriptor>();

            // Each option hangs under one of three parent keys: help, quick or deep.
            options.Add(new MenuOptionDescriptor
            {
                Key = "svc-what",
                ParentKey = "help",
                Label = "What is this?",
                Utterance = "What is this service and what role does it play in this system? Use the live platform context I'm standing on."
            });

            options.Add(new MenuOptionDescriptor
            {
                Key = "svc-connections",
                ParentKey = "help",
                Label = "Who does it talk to?",
                Utterance = "Walk me through this service's outbound connections and dependencies, and which of them are instrumented versus external."
            });

            options.Add(new MenuOptionDescriptor
            {
                Key = "svc-health",
                ParentKey = "quick",
                Label = "Health right now",
                Utterance = "Give me this service's current health in one line: error state, idle/active, and operation volume."
            });

            options.Add(new MenuOptionDescriptor
            {
                Key = "svc-busiest",
                ParentKey = "quick",
                Label = "Busiest dependency",
                Utterance = "Of the services this service calls, which one is the most likely bottleneck or risk right now?"
            });

            options.Add(new MenuOptionDescriptor
            {
                Key = "svc-rca",
                ParentKey = "deep",
                Label = "Investigate this service",
                Utterance = "Run a root-cause investigation on this service: correlate its errors, recent operations, and dependency health, and tell me what's wrong or at risk."
            });

            options.Add(new MenuOptionDescriptor
            {
                Key = "svc-everything",
                ParentKey = "deep",
                Label = "Tell me everything",
                Utterance = "Give me a full briefing on this service, the platform I'm standing on — identity, tags, health, operation volume, every outbound connection and dependency, and anything notable I should know."
            });

            return options;
        }

        private int CountOutboundEdges()
        {
            if (_facility == null) return 0;
            // Read from the facility's own GameObject; a facility without an edge manager counts
            // as zero edges.
            var edgeManager = _facility.GetComponent<DirectedGraphEdgeManagerControl>();
            if (edgeManager == null) return 0;
            return edgeManager.EdgeCount;
        }

        private ConnectionInfo[] GetOutboundConnections()
        {
            if (_facility == null) return Array.Empty<ConnectionInfo>();

            // Only edges that have an end target and are not orphaned are kept; they are searched
            // among all child components.
            var edges = _facility.GetComponentsInChildren<DirectedGraphEdgeControl>()
                .Where(e => e != null && e.EndTarget != null && !e.IsOrphaned);

            return edges.Select(edge =>
            {
                // An end target with no facility or no tags yields null, which the Where below
                // removes.
                var endFacility = edge.EndTarget.GetComponent<GenericFacilityControl>();
                if (endFacility == null || endFacility.Tags == null || endFacility.Tags.Length == 0)
                    return null;

                return new ConnectionInfo
                {
                    Name = endFacility.Tags[0],
                    IsDependency = !endFacility.IsInstrumented
                };
            })
            .Where(c => c != null)
            .Distinct(ConnectionInfoComparer.Instance)
            .OrderBy(c => c.Name)
            .ToArray();
        }

        /// <summary>
        /// Each threshold is strict and the division truncates: 1,000 stays "1000", 1,001 gives
        /// "1K", 10,000,000 gives "10000K", 10,000,001 gives "10M" and 15,500,000,000 gives "15B".
        /// </summary>
        private static string FormatCount(long count)
        {
            return count switch
            {
                > 10_000_000_000 => $"{count / 1_000_000_000}B",
                > 10_000_000 => $"{count / 1_000_000}M",
                > 1_000 => $"{count / 1_000}K",
                _ => count.ToString()
            };
        }

        private class ConnectionInfo
        {
            public string Name;
            public bool IsDependency;
        }

        private class ConnectionInfoComparer : IEqualityComparer<ConnectionInfo>
        {
            public static readonly ConnectionInfoComparer Instance = new();

            /// <summary>
            /// Compares by Name only, so when several edges reach services with the same first tag,
            /// Distinct keeps the first one enumerated along with its IsDependency flag.
            /// </summary>
            public bool Equals(ConnectionInfo x, ConnectionInfo y) => x?.Name == y?.Name;
            /// <summary>
            /// Hashes the Name only, matching Equals; a null item or name hashes to 0.
            /// </summary>
            public int GetHashCode(ConnectionInfo obj) => obj?.Name?.GetHashCode() ?? 0;
        }
    }
}
