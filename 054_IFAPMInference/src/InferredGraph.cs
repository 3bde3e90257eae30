using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Identity.Keys;
using IF.APM.Topology;

namespace IF.APM.Inference
{
    /// <summary>One node of the <see cref="InferredGraph"/>: a graph node, or a new one accepted as evidence.</summary>
    public sealed class InferredNode
    {
        internal InferredNode(string id, NodeKind kind, string name, GraphNode node)
        {
            Id = id;
            Kind = kind;
            Name = name;
            Node = node;
        }

        /// <summary>The node's identity.</summary>
        public string Id { get; }

        /// <summary>The kind the identity names.</summary>
        public NodeKind Kind { get; }

        /// <summary>The configured key the identity names.</summary>
        public string Name { get; }

        /// <summary>The graph's node, if the graph has one.</summary>
        public GraphNode Node { get; }

        /// <summary>True when the node was added from a sweep's findings rather than taken from the graph.</summary>
        public bool IsAdded => Node == null;

        /// <summary>The node's state, as the last sweep found it, or its default when none did.</summary>
        public PlatformState State { get; private set; }

        /// <summary>Why the node is a phantom.</summary>
        public PhantomReason? PhantomReason { get; private set; }

        /// <summary>Why the node is indeterminate.</summary>
        public IndeterminateReason? IndeterminateReason { get; private set; }

        /// <summary>Since when.</summary>
        public DateTimeOffset? Since { get; private set; }

        internal void Set(PlatformState state)
        {
            State = state;
        }

        internal void Set(CurrentState finding)
        {
            State = finding.State;
            PhantomReason = finding.PhantomReason;
            IndeterminateReason = finding.IndeterminateReason;
            Since = finding.Since;
        }

        /// <summary>The node's identity, then its state.</summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", Id, State);
        }
    }

    /// <summary>
    /// The graph as the last sweep saw it: <see cref="Graph"/>'s nodes, given a state, plus
    /// the phantoms the graph has no node for and the edges those phantoms stand in for.
    /// </summary>
    /// <remarks>
    /// Only a missing consumer whose destination the graph already has is accepted; it gets
    /// an edge from that destination. A host's absence is set on the graph's nodes on that
    /// host, or on a new dependency node, with edges from its witnesses.
    /// <para>
    /// The states are whatever the last sweep persisted, read through
    /// <see cref="IStateView"/>: a node's phantom reason, its indeterminate reason, and
    /// since when the state held.
    /// </para>
    /// </remarks>
    public sealed class InferredGraph
    {
        private const string MissingConsumerPrefix = "phantom:consumer:";

        private readonly Dictionary<string, InferredNode> _byId;

        private InferredGraph(TopologyGraph graph, IReadOnlyList<InferredNode> nodes,
            IReadOnlyList<GraphEdge> edges)
        {
            Graph = graph;
            Nodes = nodes;
            Edges = edges;
            _byId = nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        }

        /// <summary>The configured graph.</summary>
        public TopologyGraph Graph { get; }

        /// <summary>The graph's nodes and those the sweep added, in id order.</summary>
        public IReadOnlyList<InferredNode> Nodes { get; }

        /// <summary>The graph's edges and those the accepted phantoms stand in for, ordered by caller, then callee.</summary>
        public IReadOnlyList<GraphEdge> Edges { get; }

        /// <summary>The node with that identity.</summary>
        public bool TryGetNode(string id, out InferredNode node)
        {
            if (id != null && _byId.TryGetValue(id, out var found))
            {
                node = found;
                return true;
            }

            node = null;
            return false;
        }

        /// <summary>
        /// Reads a graph through the states the last sweep persisted.
        /// </summary>
        public static InferredGraph Create(TopologyGraph graph, IStateView states)
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            if (states == null) throw new ArgumentNullException(nameof(states));

            var nodes = new Dictionary<string, InferredNode>(StringComparer.Ordinal);
            var hosts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in graph.Nodes)
            {
                var own = new InferredNode(node.Id, node.Kind, node.Key, node);
                // An observed dependency pipeline starts out Indeterminate, and its hosts are
                // remembered so that a host absence will not be put on them again below.
                var unmeasured = node.Kind == NodeKind.DependencyPipeline && node.IsObserved;
                own.Set(unmeasured ? PlatformState.Indeterminate : PlatformState.HealthyDormant);
                nodes.Add(node.Id, own);

                if (unmeasured) hosts.UnionWith(node.Hosts);
            }

            var edges = new HashSet<GraphEdge>(graph.Edges);

            foreach (var subject in states.Subjects)
            {
                // Only findings that are absences change the graph; a subject with other findings
                // keeps the default state set above.
                if (!states.TryGet(subject, out var finding) || !finding.IsAbsence) continue;

                // A subject already present from the graph takes its finding directly; a node
                // added earlier in this loop falls through to the rules for phantoms.
                if (nodes.TryGetValue(subject, out var configured) && !configured.IsAdded)
                {
                    configured.Set(finding);
                    continue;
                }

                if (SubjectIds.IsMissingConsumer(subject))
                {
                    var destination = subject.Substring(MissingConsumerPrefix.Length);
                    var consumerId = NodeIds.ForDestination(destination);
                    // A missing consumer is accepted only when its destination node is already in
                    // the graph; otherwise it is dropped.
                    if (!nodes.ContainsKey(consumerId)) continue;

                    // The resolved name is used when there is one; otherwise the raw destination
                    // is used.
                    var name = DependencyKeyResolver.MissingConsumerName(destination) ?? destination;
                    var added = Added(nodes, subject, NodeKind.DependencyPipeline, name);
                    added.Set(finding);
                    edges.Add(new GraphEdge(consumerId, subject));
                    continue;
                }

                if (!SubjectIds.IsHost(subject)) continue;
                var host = subject.Substring("host:".Length);
                if (hosts.Contains(host)) continue;  // an unmeasured node already covers the host

                // The absence is placed only on lakes and unobserved pipelines that are on the
                // host.
                var attached = graph.Nodes
                    .Where(n => n.Hosts.Contains(host, StringComparer.Ordinal)
                        && (n.Kind == NodeKind.DependencyLake
                            || (n.Kind == NodeKind.DependencyPipeline && !n.IsObserved)))
                    .Select(n => nodes[n.Id])
                    .ToList();

                // When nothing on the host takes the absence, a dependency node is created to
                // stand for the host.
                if (attached.Count == 0) attached.Add(Added(nodes, NodeIds.ForDependency(host),
                    NodeKind.DependencyLake, host));

                foreach (var node in attached)
                {
                    node.Set(finding);

                    foreach (var id in finding.Witness.Ids)
                    {
                        // A witness becomes a caller only when it is a known node, and never of
                        // itself, so every edge joins two nodes that exist.
                        if (!nodes.ContainsKey(id) || string.Equals(id, node.Id, StringComparison.Ordinal))
                            continue;

                        edges.Add(new GraphEdge(id, node.Id));
                    }
                }
            }

            return new InferredGraph(graph,
                nodes.Values.OrderBy(n => n.Id, StringComparer.Ordinal).ToArray(),
                edges.OrderBy(e => e.Caller, StringComparer.Ordinal)
                    .ThenBy(e => e.Callee, StringComparer.Ordinal)
                    .ToArray());
        }

        private static InferredNode Added(Dictionary<string, InferredNode> nodes,
            string id, NodeKind kind, string name)
        {
            // If the id already exists, the existing node is returned, so a subject seen twice
            // does not add the node twice.
            if (nodes.TryGetValue(id, out var existing)) return existing;
            var added = new InferredNode(id, kind, name, null);
            nodes.Add(id, added);
            return added;
        }
    }
}
