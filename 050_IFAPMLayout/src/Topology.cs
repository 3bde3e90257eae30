using System;

namespace IF.APM.Layout
{
    /// <summary>The kind of a node in a distributed flow.</summary>
    public enum LayoutNodeKind
    {
        /// <summary>A logical service identity.</summary>
        Service,
        /// <summary>The concrete place on the bus: a service plus an application id.</summary>
        Deployment,
        /// <summary>A known message type, given to a renderer for naming.</summary>
        MessageType,
        /// <summary>A new-value bin.</summary>
        NewValues,
        /// <summary>Something services call that sends no spans of its own.</summary>
        Dependency,
        /// <summary>A node the telemetry implies but never shows.</summary>
        Phantom
    }

    /// <summary>A node of a layout topology.</summary>
    /// <example>
    /// <code language="csharp">
    /// var n = new IF.APM.Layout.LayoutNode("a", IF.APM.Layout.LayoutNodeKind.Service);
    /// System.Console.WriteLine(n.Id);
    /// System.Console.WriteLine(n.ToString());
    /// // a
    /// // a (Service)
    /// </code>
    /// </example>
    public sealed class LayoutNode
    {
        /// <summary>Creates a node.</summary>
        public LayoutNode(string id, LayoutNodeKind kind)
        {
            // The id is the key for placement, merges and the result, so an empty id is refused.
            Id = !System.String.IsNullOrEmpty(id) ? id : throw new ArgumentException("A node id is required.", "id");
            // An enum cast from an undefined integer is rejected here rather than carried into the
            // layout.
            if (!System.Enum.IsDefined(typeof(LayoutNodeKind), kind)) throw new ArgumentOutOfRangeException("kind", kind, "Unknown node kind.");
            Kind = kind;
        }

        /// <summary>The node's content-derived id.</summary>
        public string Id { get; }
        /// <summary>The node's kind.</summary>
        public LayoutNodeKind Kind { get; }

        /// <summary>Id and kind.</summary>
        public override string ToString() => Id + " (" + Kind + ")";
    }

    /// <summary>A directed call from one node to another.</summary>
    /// <example>
    /// <code language="csharp">
    /// var e = new IF.APM.Layout.LayoutEdge("a", "b");
    /// System.Console.WriteLine(e.Caller);
    /// // a
    /// </code>
    /// </example>
    public sealed class LayoutEdge
    {
        /// <summary>Creates an edge.</summary>
        public LayoutEdge(string caller, string callee)
        {
            Caller = !System.String.IsNullOrEmpty(caller) ? caller : throw new ArgumentException("A caller is required.", "caller");
            Callee = !System.String.IsNullOrEmpty(callee) ? callee : throw new ArgumentException("A callee is required.", "callee");
        }

        /// <summary>The calling node's id.</summary>
        public string Caller { get; }
        /// <summary>The called node's id.</summary>
        public string Callee { get; }

        /// <summary>Caller and callee.</summary>
        public override string ToString() => Caller + " -> " + Callee;
    }

    /// <summary>A topology: the nodes, the edges, and the second names that merged onto a
    /// first at the same service; the one input <see cref="LayoutSolver"/> consumes.</summary>
    /// <example>
    /// <code language="csharp">
    /// var t = new IF.APM.Layout.LayoutTopology(null, null, null);
    /// System.Console.WriteLine(t.Nodes.Count);
    /// System.Console.WriteLine(t.Edges.Count);
    /// // 0
    /// // 0
    /// </code>
    /// </example>
    public sealed class LayoutTopology
    {
        /// <summary>Creates a topology; each collection is taken in canonical order, so two
        /// topologies with the same members compare and serialise the same.</summary>
        public LayoutTopology(
            System.Collections.Generic.IEnumerable<LayoutNode> nodes,
            System.Collections.Generic.IEnumerable<LayoutEdge> edges,
            System.Collections.Generic.IEnumerable<LayoutMerge> merged)
        {
            // Each input is sorted by its identifying fields, so the solver's topology order and
            // its edge walk do not depend on the order the caller gave.
            Nodes = IF.APM.Layout.Encoding.Iflc2Writer.Sorted(nodes ?? System.Linq.Enumerable.Empty<LayoutNode>(), n => new[] { n.Id });
            Edges = IF.APM.Layout.Encoding.Iflc2Writer.Sorted(edges ?? System.Linq.Enumerable.Empty<LayoutEdge>(), e => new[] { e.Caller, e.Callee });
            // Merges are ordered by From alone; the solver turns them into a dictionary keyed by
            // From, so two merges with the same From make it throw.
            Merged = IF.APM.Layout.Encoding.Iflc2Writer.Sorted(merged ?? System.Linq.Enumerable.Empty<LayoutMerge>(), m => new[] { m.From });
        }

        /// <summary>The nodes, in topology order.</summary>
        public System.Collections.Generic.IReadOnlyList<LayoutNode> Nodes { get; }
        /// <summary>The edges, in topology order.</summary>
        public System.Collections.Generic.IReadOnlyList<LayoutEdge> Edges { get; }
        /// <summary>The merges that folded a second name of one deployment onto the first, in topology order.</summary>
        public System.Collections.Generic.IReadOnlyList<LayoutMerge> Merged { get; }
        /// <summary>A topology with no nodes.</summary>
        public static LayoutTopology Empty { get; } = new LayoutTopology(null, null, null);
    }

    /// <summary>
    /// A second name that merged onto a first at the same service.
    /// </summary>
    public sealed class LayoutMerge
    {
        /// <summary>Creates a merge record.</summary>
        public LayoutMerge(string from, string to)
        {
            From = !System.String.IsNullOrEmpty(from) ? from : throw new ArgumentException("A dependency id is required.", "from");
            To = !System.String.IsNullOrEmpty(to) ? to : throw new ArgumentException("A service id is required.", "to");
        }
        /// <summary>The id that was replaced.</summary>
        public string From { get; }
        /// <summary>The surviving id.</summary>
        public string To { get; }
        /// <summary>From and to.</summary>
        public override string ToString() => From + " => " + To;
    }
}
