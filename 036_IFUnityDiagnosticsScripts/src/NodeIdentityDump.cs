using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IF.Unity.Diagnostics.Scripts.Layout;

namespace IF.Unity.Diagnostics.Scripts
{
    // The operator's view of `node list`: who is on the grid, whether each identity is
    // instrumented or only observed, its instances, and how many spans have arrived against it.
    // Pure: the caller supplies the rows, the render clock, and optionally the write and
    // retention windows the rows were judged against and the node states.
    public static class NodeIdentityDump
    {
        public const string Separator = " | ";

        public static string Format(IReadOnlyList<NodeIdentityRow> rows, DateTimeOffset at, NodeIdentityContext context = null, NodeStateDump states = null)
        {
            IReadOnlyList<NodeIdentityRow> snapshot = rows ?? Array.Empty<NodeIdentityRow>();
            // Nulls are dropped and the rest sorted ordinally by id, so the dump reads the same
            // whatever order the rows arrive in; a null id sorts first, as the empty string.
            var ordered = snapshot.Where(r => r != null).OrderBy(r => r.NodeId ?? string.Empty, StringComparer.Ordinal).ToList();

            var sb = new StringBuilder();
            // The header totals count only non-null rows, so they always agree with the lines
            // printed below. For example, two rows holding 3 and 0 instances give "2 nodes, 0
            // instrumented, 3 instances".
            sb.Append("node identity dump ").Append(Utc(at)).Append(": ")
              .Append(Count(ordered.Count, "node")).Append(", ")
              .Append(ordered.Count(r => r.Instrumented).ToString(CultureInfo.InvariantCulture)).Append(" instrumented, ")
              .Append(Count(ordered.Sum(r => r.Instances.Count), "instance")).Append(", ")
              .Append(Count(ordered.Sum(r => r.SpanCount), "span"));

            if (context != null)
            {
                sb.Append('\n').Append("client ").Append(OneLine(context.ClientBuild, "(unknown build)"))
                  .Append(Separator).Append("grid ").Append(OneLine(context.GridId, "(no grid)"))
                  .Append(Separator).Append("live within ").Append(Span(context.ActiveWindow))
                  .Append(", retired after ").Append(Span(context.Retention));
            }

            // With no states supplied, the state header, the state column, the phantom-drawn
            // column and the trailing edge, unmatched and alias lines are all left out.
            var lines = states == null ? null : new StateLines(states);
            lines?.AppendHeader(sb);

            // An empty grid is said plainly.
            if (ordered.Count == 0)
            {
                sb.Append('\n').Append("No nodes on the grid yet.");
                // The trailing lines are still written on an empty grid, so every held state comes
                // out as unmatched rather than being lost.
                lines?.AppendRest(sb, ordered);
                return sb.ToString();
            }

            foreach (var r in ordered)
            {
                sb.Append('\n').Append(OneLine(r.NodeId, "(no node id)"))
                  .Append(Separator).Append(OneLine(r.DisplayName, "(unnamed)"))
                  .Append(Separator).Append(r.Instrumented ? "instrumented" : "observed")
                  .Append(Separator).Append("first-seen=").Append(r.FirstSeen.HasValue ? Utc(r.FirstSeen.Value) : "unknown")
                  .Append(Separator).Append("spans=").Append(r.SpanCount.ToString(CultureInfo.InvariantCulture))
                  .Append(Separator).Append("instances=").Append(r.Instances.Count.ToString(CultureInfo.InvariantCulture));
                // The live and quiet split, and the instance list, are only written when there is
                // at least one instance.
                if (r.Instances.Count > 0)
                {
                    int active = r.Instances.Count(i => i.IsActive);
                    sb.Append(" (").Append(active.ToString(CultureInfo.InvariantCulture)).Append(" live, ")
                      .Append((r.Instances.Count - active).ToString(CultureInfo.InvariantCulture)).Append(" quiet): ")
                      .Append(string.Join(", ", r.Instances.OrderBy(i => OneLine(i.InstanceId, "(no instance id)"), StringComparer.Ordinal)
                          .Select(i => OneLine(i.InstanceId, "(no instance id)")
                                       + (i.IsActive ? " active" : " quiet")
                                       + " first=" + Utc(i.FirstSeen)
                                       + " last=" + Utc(i.LastSeen)
                                       + " spans=" + i.SpanCount.ToString(CultureInfo.InvariantCulture))));
                }
                if (r.UnattributedSpans > 0)
                {
                    sb.Append(Separator).Append(r.UnattributedSpans.ToString(CultureInfo.InvariantCulture))
                      .Append(" spans named none");
                }
                if (lines != null)
                {
                    // The row's state and whether it was drawn as a phantom sit side by side.
                    sb.Append(Separator).Append(lines.OfNode(r.NodeId))
                      .Append(Separator).Append("phantom-drawn=").Append(r.PhantomDrawn ? "yes" : "no");
                }
            }

            // This goes after every row because unmatched states are worked out from the full set
            // of drawn node ids.
            lines?.AppendRest(sb, ordered);
            return sb.ToString();
        }

        // Compact render for a window: hours, minutes or seconds, to at most two decimals.
        private static string Span(TimeSpan window)
        {
            // The largest unit that fits is used, so 90 minutes renders as "1.5h" and 45 seconds
            // as "45s". A negative window falls through to seconds.
            if (window >= TimeSpan.FromHours(1)) { return window.TotalHours.ToString("0.##", CultureInfo.InvariantCulture) + "h"; }
            if (window >= TimeSpan.FromMinutes(1)) { return window.TotalMinutes.ToString("0.##", CultureInfo.InvariantCulture) + "m"; }
            return window.TotalSeconds.ToString("0.##", CultureInfo.InvariantCulture) + "s";
        }

        private static string Count(long n, string noun)
        {
            // Only exactly 1 is singular, so 0 gives "0 nodes" and 2 gives "2 nodes".
            return n.ToString(CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? string.Empty : "s");
        }

        /// <summary>A display name is caller-supplied free text. One that embedded the separator
        /// or a newline would forge columns in an operator's log; one that is entirely
        /// unprintable would blank the column altogether.</summary>
        private static string OneLine(string value, string whenMissing)
        {
            if (string.IsNullOrWhiteSpace(value)) { return whenMissing; }
            // The pipe is swapped for a slash because Separator contains it. The trim runs after
            // the swap, so the text can still come out empty.
            string flat = value.Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();
            return Visible(flat);
        }

        /// <summary>A name of pure format controls (a bidi override, a zero-width run) passes the
        /// blank check and would print nothing at all. Every control, format character, line or
        /// paragraph separator, and surrogate half that did not pair is replaced by its code
        /// point, so the line always carries something readable.</summary>
        private static string Visible(string text)
        {
            StringBuilder clean = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A high surrogate only counts as paired when a low one follows. Paired units are
                // copied as a whole, so a valid astral character is never escaped.
                bool pair = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
                var category = char.GetUnicodeCategory(text, i);
                bool silent = category == System.Globalization.UnicodeCategory.Control
                              || category == System.Globalization.UnicodeCategory.Format
                              || category == System.Globalization.UnicodeCategory.LineSeparator
                              || category == System.Globalization.UnicodeCategory.ParagraphSeparator
                              || (char.IsSurrogate(c) && !pair);
                // The builder is only made at the first silent character, so text with none is
                // returned as the same instance and nothing is allocated.
                if (silent && clean == null) { clean = new StringBuilder(text.Substring(0, i)); }
                int units = pair ? 2 : 1;
                for (int j = 0; j < units && clean != null; j++)
                {
                    char unit = text[i + j];
                    if (silent) { clean.Append("\\u").Append(((int)unit).ToString("X4", CultureInfo.InvariantCulture)); }
                    else { clean.Append(unit); }
                }
                // This skips the low half of a pair that was already handled.
                i += units - 1;
            }
            return clean?.ToString() ?? text;
        }

        private static string Utc(DateTimeOffset at)
        {
            return at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // Renders the state column of each row, the state header, and the lines for edges,
        // states no row matched, and aliases.
        private sealed class StateLines
        {
            private const string None = "state=none";
            /// <summary>
            /// Tuples are compared ordinally on the caller and then the callee, so edges print in a
            /// fixed, culture-independent order.
            /// </summary>
            private static readonly IComparer<(string, string)> EdgeOrder = Comparer<(string, string)>.Create((a, b) =>
            {
                int c = string.CompareOrdinal(a.Item1, b.Item1);
                return c != 0 ? c : string.CompareOrdinal(a.Item2, b.Item2);
            });

            private readonly NodeStateDump _states;
            private readonly SortedDictionary<string, LayoutSubjectState> _nodes
                = new SortedDictionary<string, LayoutSubjectState>(StringComparer.Ordinal);
            private readonly Dictionary<(string Caller, string Callee), LayoutSubjectState> _edges
                = new Dictionary<(string, string), LayoutSubjectState>();
            private readonly Dictionary<string, NodeClientState> _client
                = new Dictionary<string, NodeClientState>(StringComparer.Ordinal);

            public StateLines(NodeStateDump states)
            {
                _states = states;
                // Only a server-layout dump reads the held board.
                foreach (var state in (states.ServerLayout ? states.Held?.States : null) ?? Array.Empty<LayoutSubjectState>())
                {
                    if (state == null) { continue; }
                    // A later entry with the same key replaces an earlier one. A non-edge entry
                    // with a null NodeId is dropped.
                    if (state.IsEdge) { _edges[(state.Caller, state.Callee)] = state; }
                    else if (state.NodeId != null) { _nodes[state.NodeId] = state; }
                }
                // And only a client-layout dump reads the client's own states.
                foreach (var entry in (states.ServerLayout ? null : states.ClientStates) ?? Array.Empty<NodeClientState>())
                {
                    if (entry?.NodeId != null) { _client[entry.NodeId] = entry; }
                }
            }

            public void AppendHeader(StringBuilder sb)
            {
                var held = _states.ServerLayout ? _states.Held : null;
                sb.Append('\n').Append("states").Append(Separator).Append("layout=")
                  .Append(_states.ServerLayout ? "server" : "client")
                  .Append(Separator).Append("availability=").Append(_states.Availability)
                  .Append(Separator).Append("asof=").Append(held == null ? "none" : Utc(held.AsOfMs, "none"))
                  .Append(Separator).Append("received=")
                  .Append(held != null && _states.ReceivedMs.HasValue ? Utc(_states.ReceivedMs.Value, "none") : "none")
                  .Append(Separator).Append("replay=").Append(_states.Replay ? "yes" : "no")
                  .Append(Separator).Append("entries=").Append(_nodes.Count.ToString(CultureInfo.InvariantCulture)).Append(" nodes ")
                  .Append(_edges.Count.ToString(CultureInfo.InvariantCulture)).Append(" edges");
            }

            public string OfNode(string nodeId)
            {
                if (nodeId == null) { return None; }
                // A held server state first, then the client's own.
                return _nodes.TryGetValue(nodeId, out var s) ? Of(s) : (_client.TryGetValue(nodeId, out var c) ? Of(c) : None);
            }

            private static string Of(NodeClientState client)
            {
                // A client-held state always prints as Phantom, with the caller's reason text.
                return "state=" + nameof(LayoutPlatformState.Phantom) + "/" + OneLine(client.Reason, "(no reason)")
                       + " since=" + Utc(client.Since)
                       + " source=client";
            }

            public void AppendRest(StringBuilder sb, IReadOnlyList<NodeIdentityRow> rows)
            {
                var serverEdges = new SortedSet<(string, string)>(EdgeOrder);
                // Under a client layout no edges are listed, and _edges is empty too, so nothing
                // is printed as an unmatched edge either.
                foreach (var edge in (_states.ServerLayout ? _states.RecordEdges : null) ?? Array.Empty<(string, string)>())
                {
                    // The sorted set also drops duplicate record edges.
                    serverEdges.Add(edge);
                }
                foreach (var edge in serverEdges)
                {
                    sb.Append('\n').Append("edge").Append(Separator).Append(Id(edge.Item1)).Append(Separator).Append(Id(edge.Item2))
                      .Append(Separator).Append(_edges.TryGetValue(edge, out var s) ? Of(s) : None);
                }

                var drawn = new HashSet<string>(StringComparer.Ordinal);
                // A row with a null id matches no state, so it cannot hide a held state.
                foreach (var row in rows) { if (row.NodeId != null) { drawn.Add(row.NodeId); } }

                // A state no row matches is not invisible from here: say where it is, so
                // "the node isn't drawn" and "the state says nothing" are distinguishable at a
                // glance.
                foreach (var pair in _nodes)
                {
                    if (drawn.Contains(pair.Key)) { continue; }
                    sb.Append('\n').Append("unmatched").Append(Separator).Append("node").Append(Separator).Append(Id(pair.Key))
                      .Append(Separator).Append(Of(pair.Value));
                }
                foreach (var entry in _client.Values.OrderBy(c => c.NodeId, StringComparer.Ordinal))
                {
                    // A client state's NodeId is never null here, because the constructor skips
                    // null ids.
                    if (drawn.Contains(entry.NodeId)) { continue; }
                    sb.Append('\n').Append("unmatched").Append(Separator).Append("node").Append(Separator).Append(Id(entry.NodeId))
                      .Append(Separator).Append(Of(entry));
                }
                var stray = new SortedSet<(string, string)>(EdgeOrder);
                foreach (var key in _edges.Keys)
                {
                    // Held edge states that are not in the record are listed as unmatched rather
                    // than being dropped.
                    if (!serverEdges.Contains(key)) { stray.Add(key); }
                }
                foreach (var edge in stray)
                {
                    sb.Append('\n').Append("unmatched").Append(Separator).Append("edge").Append(Separator).Append(Id(edge.Item1))
                      .Append(Separator).Append(Id(edge.Item2)).Append(Separator).Append(Of(_edges[edge]));
                }

                // Aliases are only printed for a server layout.
                if (!_states.ServerLayout) { return; }

                // An alias set is printed rather than summarised by a count, and the two sources
                // are told apart: the held states' own aliases, and the record's.
                var aliasRows = new List<(string, string)>();
                foreach (var a in (_states.Held?.Aliases) ?? Array.Empty<LayoutAliasEntry>())
                {
                    if (a != null) { aliasRows.Add((a.From, a.To)); }
                }
                AppendAliases(sb, aliasRows, "states");
                AppendAliases(sb, _states.RecordAliases, "record");
            }

            private static void AppendAliases(StringBuilder sb, IReadOnlyList<(string Alias, string Canonical)> aliases, string source)
            {
                if (aliases == null) { return; }
                foreach (var a in aliases.OrderBy(a => a.Alias, StringComparer.Ordinal).ThenBy(a => a.Canonical, StringComparer.Ordinal))
                {
                    sb.Append('\n').Append("alias").Append(Separator).Append(Id(a.Alias)).Append(Separator).Append(Id(a.Canonical))
                      .Append(Separator).Append("source=").Append(source);
                }
            }

            // The reason is printed for phantom and indeterminate states whenever one is held.
            private static string Of(LayoutSubjectState entry)
            {
                // Reasons are only looked at for Phantom and Indeterminate. Any other state prints
                // just its name.
                string reason = entry.State == LayoutPlatformState.Phantom ? entry.PhantomReason?.ToString()
                              : entry.State == LayoutPlatformState.Indeterminate ? entry.IndeterminateReason?.ToString()
                              : null;
                return "state=" + entry.State + (reason == null ? string.Empty : "/" + reason)
                       + " since=" + Utc(entry.SinceMs, "unknown")
                       + " source=server";
            }

            private static string Id(string id)
            {
                return OneLine(id, "(no node id)");
            }

            /// <summary>
            /// Values outside the range a DateTimeOffset can hold would make
            /// FromUnixTimeMilliseconds throw, so they print as the fallback text instead.
            /// </summary>
            private static string Utc(long unixMs, string whenUnreadable)
                => unixMs < DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
                   || unixMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                    ? whenUnreadable
                    : Utc(DateTimeOffset.FromUnixTimeMilliseconds(unixMs));

            private static string Utc(DateTimeOffset at)
            {
                // Qualified: this class's own Utc overloads hide the enclosing one, which is the
                // same rendering.
                return NodeIdentityDump.Utc(at);
            }
        }
    }
}
