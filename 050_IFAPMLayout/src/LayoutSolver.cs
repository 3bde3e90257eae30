using System;

namespace IF.APM.Layout
{
    /// <summary>
    /// The placement of nodes for the browser.  A store fact is a small integer the live path
    /// can write without materialising a catalogue or a byte stream; a position fact, an entry
    /// in a downloadable layout and the numbers a renderer upload are all derived from
    /// <see cref="LayoutSolver.Solve"/>, so the browser, the server and the download can
    /// never disagree about where a node stands.
    /// </summary>
    public static class LayoutSolver
    {
        /// <summary>A version stamped on every derived artefact, so that the same version in a
        /// browser cannot mean two different layouts at two people's locations.</summary>
        public const string AlgorithmVersion = "layout-1";
        /// <summary>The smallest separation a renderer may ask for, in quanta.</summary>
        public const long MinimumSeparation = 128000;
        /// <summary>The largest separation a renderer may ask for, in quanta.</summary>
        public const long MaximumSeparation = 2048000;
        /// <summary>
        /// The nudges before the search falls back to stepping along a fixed direction.
        /// </summary>
        public const int MaxNudges = 8;
        /// <summary>
        /// How much later the first record of an edge may be than a node's own anchor and the
        /// neighbour across that edge still anchors the node.  A neighbour whose edge record is
        /// later than this is ignored, and the node is placed by its own name instead.
        /// </summary>
        public const long SettleTicks = 60;

        /// <summary>
        /// The solved positions of every node of a topology.
        /// </summary>
        /// <param name="topology">The nodes, edges and merges.  Must not be null.</param>
        /// <param name="facts">Every fact registered against the topology, in placement
        /// order use <see cref="TopologyRouter.FactsWithOffsets"/>.</param>
        /// <param name="minimumSeparation">How far apart two unrelated overlapping nodes are
        /// pushed, in quanta, from <see cref="MinimumSeparation"/> (the default) to
        /// <see cref="MaximumSeparation"/>.
        /// The separation never changes a node's hash lanes: it scales the offset drawn from
        /// the unchanged directions, so two renderers with different minimums disagree about
        /// how far apart nodes sit and agree exactly about every ordering, neighbour and
        /// direction.</param>
        /// <returns>One position per node, in topology order.</returns>
        public static System.Collections.Generic.IReadOnlyList<NeutralPosition> Solve(
            LayoutTopology topology, System.Collections.Generic.IEnumerable<OffsetFact> facts,
            long minimumSeparation = MinimumSeparation)
        {
            // A null topology or fact list is rejected before any work, so no partial layout is
            // ever produced.
            if (topology == null) throw new ArgumentNullException("topology");
            if (facts == null) throw new ArgumentNullException("facts");
            // The bounds keep every distance within what the checked arithmetic below is sized
            // for; a value outside them is refused rather than clamped.
            if (minimumSeparation < MinimumSeparation || minimumSeparation > MaximumSeparation)
            {
                throw new ArgumentOutOfRangeException("minimumSeparation", minimumSeparation,
                    "The separation is from " + MinimumSeparation + " to "
                    + MaximumSeparation + " quanta.");
            }
            // Null facts are dropped here and the rest are materialised once, because both the
            // placement order and the neighbour map walk the list again.
            var allFacts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(facts, f => f != null));
            var order = PlacementOrder(topology, allFacts);
            var neighbours = Neighbours(topology, allFacts);
            var placed = new System.Collections.Generic.Dictionary<string, Vector>(StringComparer.Ordinal);
            var earlier = new System.Collections.Generic.List<Vector>(order.Count);
            // Nodes are placed one at a time in anchor order, and each sees only the positions
            // placed before it, so the order alone fixes the result.
            foreach (var (node, key, tick) in order)
            {
                // The seed comes from the anchor key, not the node id, so a node anchored by a
                // merged name's fact is drawn along that fact's direction.
                var seed = FactKeys.Fnv1a64(key);
                var direction = Direction(seed);
                // The top 16 bits of the seed add up to almost one more separation; with
                // separation 128000 and a top lane of 32768, distance is 128000 + 64000 = 192000.
                var distance = minimumSeparation + ((long)(seed >> 48) * minimumSeparation >> 16);
                // a neighbour is anchored only when its edge's first record is no later than
                // this node's plus the settle window
                System.Collections.Generic.List<Vector> anchors = neighbours.TryGetValue(node, out var ns)
                    ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(ns,
                            n => placed.ContainsKey(n.Node) && n.Tick <= tick + SettleTicks),
                        n => placed[n.Node]))
                    : new System.Collections.Generic.List<Vector>();
                // A node with no settled, already placed neighbour is drawn out from the origin
                // rather than from a centroid.
                var centre = anchors.Count == 0 ? Vector.Zero : Vector.Centroid(anchors);
                var candidate = centre + direction.Scaled(distance);
                // The candidate is only a starting point; Separate keeps the final position at
                // least the separation away from every earlier node.
                var position = Separate(candidate, centre, direction, distance, earlier, minimumSeparation);
                placed.Add(node, position);
                earlier.Add(position);
            }
            // The result follows topology order, not placement order, so callers can index it
            // alongside Nodes.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Select(topology.Nodes,
                    n => new { n.Id, p = placed[n.Id] }),
                // an integer count of quanta is a whole number already, so the conversion
                // back to the fact's int32 fields is exact; checked so that a large
                // separation and a tall graph fail loudly rather than wrapping a position
                x => checked(new NeutralPosition(x.Id, (int)x.p.East, (int)x.p.North, (int)x.p.Up))));
        }

        /// <summary>The order the nodes are placed in, with each node's anchor key and tick.</summary>
        private static System.Collections.Generic.List<(string Id, string Key, long Tick)> PlacementOrder(
            LayoutTopology topology, System.Collections.Generic.List<OffsetFact> facts)
        {
            // Only the earliest node fact per id is kept, ordered by offset and then by ordinal
            // key, so duplicate facts for one id cannot change the outcome.
            var earliest = new System.Collections.Generic.Dictionary<string, Anchor>(StringComparer.Ordinal);
            foreach (var f in System.Linq.Enumerable.Where(facts, f => f.Fact.IsNode))
            {
                // The first field of a node fact is taken as the node id.
                var id = f.Fact.Fields[0];
                var anchor = new Anchor(f.FirstOffset, f.Fact.Key, f.Fact.FirstReceivedTick);
                if (!earliest.TryGetValue(id, out var held) || anchor.IsBefore(held)) earliest[id] = anchor;
            }
            // a merged id lends its anchor to the id it merged onto when that anchor is earlier
            var folds = System.Linq.Enumerable.ToDictionary(topology.Merged, m => m.From, m => m.To, StringComparer.Ordinal);
            // A node with no fact sorts last, keyed by its own id, with a tick chosen so that
            // adding SettleTicks stays at long.MaxValue instead of overflowing.
            var order = System.Linq.Enumerable.ToDictionary(topology.Nodes,
                n => n.Id, n => earliest.TryGetValue(n.Id, out var a) ? a : new Anchor(long.MaxValue, n.Id, long.MaxValue - SettleTicks),
                StringComparer.Ordinal);
            // A merged-away id passes on its anchor only when that anchor is earlier, so a merge
            // can move a surviving node forward in the order but never back.
            foreach (var f in earliest)
                if (folds.TryGetValue(f.Key, out var target) && order.TryGetValue(target, out var held) && f.Value.IsBefore(held))
                    order[target] = f.Value;
            // Ties on offset fall to the anchor key and then to the node id, both ordinal, so the
            // order does not depend on dictionary enumeration or culture.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(order, a => a.Value.Offset), a => a.Value.Key, StringComparer.Ordinal), a => a.Key, StringComparer.Ordinal),
                a => (a.Key, a.Value.Key, a.Value.Tick)));
        }

        /// <summary>
        /// An anchor sorts by offset and then by ordinal key; its tick plays no part in the
        /// ordering.
        /// </summary>
        private readonly struct Anchor
        {
            public Anchor(long offset, string key, long tick)
            { Offset = offset; Key = key; Tick = tick; }

            public long Offset { get; }
            public string Key { get; }
            public long Tick { get; }

            public bool IsBefore(Anchor other)
            {
                if (Offset != other.Offset) return Offset < other.Offset;
                return System.String.CompareOrdinal(Key, other.Key) < 0;
            }
        }

        /// <summary>Which nodes lie alongside which, by the earliest fact of each edge.</summary>
        private static System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.List<(string Node, long Tick)>> Neighbours(
            LayoutTopology topology, System.Collections.Generic.List<OffsetFact> facts)
        {
            // Each directed caller and callee pair keeps the tick of its earliest edge fact.
            var edges = new System.Collections.Generic.Dictionary<(string, string), long>();
            foreach (var f in System.Linq.Enumerable.Where(facts, f => f.Fact.Kind == FactKind.Edge))
            {
                var key = (f.Fact.Fields[0], f.Fact.Fields[1]);
                if (!edges.TryGetValue(key, out var held) || f.Fact.FirstReceivedTick < held)
                    edges[key] = f.Fact.FirstReceivedTick;
            }
            var map = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.List<(string, long)>>(StringComparer.Ordinal);
            void Link(string a, string b, long tick)
            {
                if (!map.TryGetValue(a, out var list)) map[a] = list = new System.Collections.Generic.List<(string, long)>();
                list.Add((b, tick));
            }
            foreach (var e in topology.Edges)
            {
                // An edge with no recorded fact takes long.MinValue, so it always falls inside the
                // settle window and its neighbour always anchors.
                var tick = edges.TryGetValue((e.Caller, e.Callee), out var t) ? t : long.MinValue;
                Link(e.Caller, e.Callee, tick);
                // Both ends are linked, so a callee is anchored by its caller and a caller by its
                // callee, whichever is placed first.
                Link(e.Callee, e.Caller, tick);
            }
            return map;
        }

        /// <summary>A direction a node is drawn along from its neighbours: three signed 16-bit
        /// lanes of its hash, the third halved, and +X when all three are zero.</summary>
        private static Vector Direction(ulong hash)
        {
            // Each lane takes 16 bits of the hash, centred on zero, giving a value from -32768 to
            // 32767.
            long Lane(int shift) => ((long)(hash >> shift) & 0xffffL) - 0x8000L;
            // Halving the up lane flattens directions toward the horizontal plane.
            var raw = new Vector(Lane(0), Lane(16), Lane(32) / 2);
            // A zero vector has no norm to scale by, so a fixed +X stands in for it.
            return raw.IsZero ? new Vector(1, 0, 0) : raw;
        }

        /// <summary>
        /// The first nudge the search tries: when the candidate lands within the minimum
        /// separation of a node already placed it jumps just past that node along the step
        /// between them; only after <see cref="MaxNudges"/> nudges does it fall back to the
        /// stepping search below.
        /// </summary>
        private static Vector Separate(Vector candidate, Vector centre, Vector direction, long distance,
                                       System.Collections.Generic.List<Vector> earlier, long separation)
        {
            var position = candidate;
            // Each nudge moves the point just past the conflicting node, separation + 1 away along
            // the line from it, but this can land inside another node's range, hence the bounded
            // retries.
            for (int n = 0; n < MaxNudges; n++)
            {
                var conflict = FirstConflict(position, earlier, separation);
                if (conflict == null) return position;
                var step = position - conflict.Value;
                // A candidate lying exactly on an earlier node has no step to follow, so the
                // node's own direction is used instead.
                if (step.IsZero) step = direction;
                position = conflict.Value + step.Scaled(separation + 1);
            }
            // when the nudges run out, the node is set one separation further out along
            // its direction at a time until it stands clear
            for (long k = 1; ; k++)
            {
                // Each step moves one more separation out along the fixed direction, so the loop
                // ends once it passes every earlier node; checked stops the distance from
                // wrapping.
                position = centre + direction.Scaled(checked(distance + k * separation));
                if (FirstConflict(position, earlier, separation) == null) return position;
            }
        }

        private static Vector? FirstConflict(Vector p, System.Collections.Generic.List<Vector> earlier,
                                             long separation)
        {
            // Squared lengths are compared against the squared separation, so no square root is
            // needed; a point exactly one separation away is not a conflict.
            var limit = separation * separation;
            foreach (var other in earlier)
            {
                var delta = p - other;
                if (delta.LengthSquared < limit) return other;
            }
            return null;
        }

        private readonly struct Vector
        {
            public Vector(long east, long north, long up)
            {
                East = east; North = north; Up = up;
            }

            public static Vector Zero { get; } = new Vector(0, 0, 0);
            public long East { get; }
            public long North { get; }
            public long Up { get; }
            public bool IsZero => East == 0 && North == 0 && Up == 0;
            /// <summary>
            /// Checked: a very large coordinate fails with an overflow rather than wrapping into a
            /// small, false distance.
            /// </summary>
            public long LengthSquared => checked(East * East + North * North + Up * Up);

            public static Vector operator +(Vector a, Vector b) =>
                checked(new Vector(a.East + b.East, a.North + b.North, a.Up + b.Up));

            public static Vector operator -(Vector a, Vector b) =>
                checked(new Vector(a.East - b.East, a.North - b.North, a.Up - b.Up));

            /// <summary>The mean over the axes, rounded toward negative: an average of
            /// neighbours, taken in whole quanta.</summary>
            public static Vector Centroid(System.Collections.Generic.List<Vector> points)
            {
                // Integer division truncates toward zero, so negative sums are rounded down by
                // hand; a sum of -5 over 2 points gives -3, not -2.
                long Floor(long sum) => sum >= 0 ? sum / points.Count : -((-sum + points.Count - 1) / points.Count);
                long east = 0, north = 0, up = 0;
                foreach (var p in points)
                { east = checked(east + p.East); north = checked(north + p.North); up = checked(up + p.Up); }
                return new Vector(Floor(east), Floor(north), Floor(up));
            }

            /// <summary>This direction lengthened by a factor of length over its norm, each
            /// axis rounded up away from zero: always at least as far as asked (so a nudge
            /// clears the separation), and it never uses the floating point
            /// sin/cos/sqrt a golden layout cannot hold.</summary>
            public Vector Scaled(long length)
            {
                // The norm is the integer square root, never above the true length, so dividing by
                // it only lengthens the result.
                var norm = Isqrt(LengthSquared);
                return new Vector(Ceil(East, length, norm), Ceil(North, length, norm), Ceil(Up, length, norm));
            }

            private static long Ceil(long a, long length, long norm)
            {
                var scaled = checked(a * length);
                var whole = scaled / norm;
                if (scaled % norm == 0) return whole;
                // Rounding away from zero on every axis keeps the scaled vector at least length
                // long.
                return scaled > 0 ? whole + 1 : whole - 1;
            }

            /// <summary>The largest whole number whose square is no more than value.</summary>
            private static long Isqrt(long value)
            {
                if (value <= 0) return 0;
                // Newton's iteration, started at about half the value, falls every step until it
                // settles on the floor of the root.
                long x = value, y = (x / 2) + (x % 2);
                while (y < x) { x = y; y = (x + value / x) / 2; }
                return x;
            }
        }
    }
}
