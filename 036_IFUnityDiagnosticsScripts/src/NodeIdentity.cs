using System;
using System.Collections.Generic;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>One reporting instance of a node: where it has been observed over the window.</summary>
    public sealed class NodeIdentityInstance
    {
        /// <summary>
        /// Values are stored as given; no check that firstSeen precedes lastSeen or that the count
        /// is non-negative.
        /// </summary>
        public NodeIdentityInstance(
            string instanceId,
            bool isActive,
            DateTimeOffset firstSeen,
            DateTimeOffset lastSeen,
            long spanCount)
        {
            InstanceId = instanceId;
            IsActive = isActive;
            FirstSeen = firstSeen;
            LastSeen = lastSeen;
            SpanCount = spanCount;
        }

        /// <summary>The reporting instance, as the service names it.</summary>
        public string InstanceId { get; }

        /// <summary>Whether it has been heard within the active window of its last report.</summary>
        public bool IsActive { get; }

        public DateTimeOffset FirstSeen { get; }

        public DateTimeOffset LastSeen { get; }

        public long SpanCount { get; }
    }

    /// <summary>What a node identity table is read for, and the policy it is read under.</summary>
    public sealed class NodeIdentityContext
    {
        /// <summary>
        /// Holds the request's policy only; no window or retention value is validated here.
        /// </summary>
        public NodeIdentityContext(
            string clientBuild,
            string gridId,
            TimeSpan activeWindow,
            TimeSpan retention)
        {
            ClientBuild = clientBuild;
            GridId = gridId;
            ActiveWindow = activeWindow;
            Retention = retention;
        }

        /// <summary>The client build that asked.</summary>
        public string ClientBuild { get; }

        /// <summary>The grid these spans were exported from.</summary>
        public string GridId { get; }

        /// <summary>How long a node may be silent and still be an instance rather than a departure.</summary>
        public TimeSpan ActiveWindow { get; }

        /// <summary>How far back the window may reach.</summary>
        public TimeSpan Retention { get; }
    }

    /// <summary>One node's identity over the window, as its Facility draws it.</summary>
    public sealed class NodeIdentityRow
    {
        public NodeIdentityRow(
            string nodeId,
            string displayName,
            bool instrumented,
            DateTimeOffset? firstSeen,
            long spanCount,
            IReadOnlyList<NodeIdentityInstance> instances,
            long unattributedSpans,
            bool phantomDrawn = false)
        {
            // Defaults to false, so callers not drawing phantoms can omit it.
            PhantomDrawn = phantomDrawn;

            NodeId = nodeId;
            DisplayName = displayName;
            Instrumented = instrumented;
            // Null when the node was never dated in the window, unlike the non-nullable instance
            // timestamps.
            FirstSeen = firstSeen;
            SpanCount = spanCount;
            // A null list becomes empty, so readers can enumerate Instances without a null check.
            Instances = instances ?? Array.Empty<NodeIdentityInstance>();
            // Counted separately from SpanCount; nothing here enforces how the two relate.
            UnattributedSpans = unattributedSpans;
        }

        /// <summary>
        /// The node was drawn from a span with no real end inside it.
        /// </summary>
        public bool PhantomDrawn { get; }

        /// <summary>The canonical identity of the node.</summary>
        public string NodeId { get; }

        /// <summary>What the node is drawn under.</summary>
        public string DisplayName { get; }

        /// <summary>Whether the node is one we instrumented.</summary>
        public bool Instrumented { get; }

        /// <summary>When it was first spoken of in the window.</summary>
        public DateTimeOffset? FirstSeen { get; }

        /// <summary>The spans observed of it over the same window.</summary>
        public long SpanCount { get; }

        /// <summary>The reporting identities observed over the window, and which of them are still active.</summary>
        public IReadOnlyList<NodeIdentityInstance> Instances { get; }

        /// <summary>Spans of it that carried no usable identity, or arrived out of order.</summary>
        public long UnattributedSpans { get; }
    }
}
