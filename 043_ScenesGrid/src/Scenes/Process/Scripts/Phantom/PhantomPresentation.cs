using System;
using System.Collections.Generic;
using IF.APM.Identity;
using IF.APM.Inference;
using IF.APM.Topology;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spatial.Scripts.Map;
using static IF.Unity.Engine.Scripts.RichTextSafe;
using static IF.Unity.Diagnostics.Scripts.PhantomStateTags;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// The visible half of the feature: the names and tags phantom marks are shown with.
    /// </summary>
    public class PhantomPresentation
    {
        /// <summary>
        /// The prefix a generated missing-consumer key carries.
        /// </summary>
        public const string ConsumerKeyPrefix = "phantom:consumer:";

        /// <summary>
        /// Whether a node id names a generated consumer key rather than a real service or
        /// queue.
        /// </summary>
        public static bool IsConsumerKey(string nodeId)
            => nodeId != null && nodeId.StartsWith(ConsumerKeyPrefix, StringComparison.Ordinal);

        /// <summary>
        /// The notice for a fresh discovery.
        /// <para>
        /// Capped, and sanitized on top of it: a queue name is not attacker-free, and an
        /// unmatched rich-text tag would run into whatever followed it.
        /// </para>
        /// </summary>
        public static string FoundNotice(string drawnName)
        {
            // The name is sanitized and capped at 64 characters; if nothing is left, the notice
            // has no name.
            var name = Text(drawnName, 64);
            return name.Length != 0 ? "Phantom found: " + name : "Phantom found.";
        }

        /// <summary>
        /// The tag shown in a slot of a phantom's tags: past the first slot, [no-consumer]
        /// reads as [unread] and [no-server] as [unanswered]; every other tag keeps its own
        /// name.
        /// </summary>
        public static string ShownTag(string[] tags, int slot)
        {
            string tag = tags[slot];
            // The renaming only applies in a tag array that contains "phantom"; slot 0 is never
            // renamed. A slot out of range throws.
            if (slot == 0 || System.Array.IndexOf(tags, "phantom") < 0) return tag;
            return tag switch
            {
                "no-consumer" => "unread",
                "no-server" => "unanswered",
                _ => tag,
            };
        }

        /// <summary>
        /// Overridable so the scene's tag strings stay the caller's vocabulary.
        /// </summary>
        public virtual string StateTagFor(PhantomReason reason) => reason switch
        {
            PhantomReason.NoConsumer => "no-consumer",
            PhantomReason.NoServer => "no-server",
            PhantomReason.NotConsumingSend => "not-consuming",
            PhantomReason.NotAnsweringCall => "not-answering",
            // A queue whose consumer went away is unread.
            PhantomReason.ConsumerVanished => "unread",
            PhantomReason.ResponsesStopped => "unanswered",
            _ => null,
        };

        public virtual string NameFor(string nodeId, string inferredName, PhantomReason reason)
        {
            switch (reason)
            {
                // Named after the queue nothing reads.
                case PhantomReason.NoConsumer:
                    // The queue part of a parsable node id is used; when the id does not parse,
                    // the whole id is named instead.
                    return IF.APM.Identity.Keys.DependencyKeyResolver.MissingConsumerName(
                        NodeIds.TryParse(nodeId, out _, out var queue, out _) ? queue : nodeId);
                // A queue whose consumer went away: named as the queue too.
                case PhantomReason.ConsumerVanished:
                    return IF.APM.Identity.Keys.DependencyKeyResolver.MissingConsumerName(
                        NodeIds.TryParse(nodeId, out _, out var vanished, out _) ? vanished : nodeId);
            }
            // Any other reason falls back to the inferred name, or to the id when that name is
            // blank.
            return !string.IsNullOrWhiteSpace(inferredName) ? inferredName : nodeId;
        }

        /// <summary>
        /// Overridable for the same reason as <see cref="StateTagFor"/> — the ordering and
        /// the tag vocabulary are the scene's, not the runtime's.
        /// </summary>
        public virtual string[] MintedTagsFor(string nodeId, string inferredName,
            PhantomReason reason, string stateTag)
            => InPlace(NameFor(nodeId, inferredName, reason), nodeId, "phantom", stateTag, nodeId);

        /// <summary>
        /// The destination queue an evidenced consumer reads, if the graph proves one — so the
        /// server blame can name where the drop happened rather than implying which queue. Null
        /// when no edge from it names a destination: the server is named plainly, not guessed at.
        /// </summary>
        public virtual string DestinationReadBy(IReadOnlyList<GraphEdge> edges, string nodeId)
        {
            if (edges == null || string.IsNullOrEmpty(nodeId)) return null;
            foreach (var edge in edges)
            {
                // The first matching edge wins, in the order the edges come.
                if (edge != null && string.Equals(edge.Caller, nodeId, StringComparison.Ordinal)
                    && edge.Callee != null && edge.Callee.StartsWith("destination:", StringComparison.Ordinal))
                    return edge.Callee;
            }
            return null;
        }

        /// <summary>
        /// Upstream callers of a callee — the nodes whose edges point at it.
        /// </summary>
        public virtual string[] ReferrersOf(IReadOnlyList<GraphEdge> edges, string nodeId)
        {
            if (edges == null || string.IsNullOrEmpty(nodeId)) return new string[0];
            var referrers = new List<string>();
            foreach (var edge in edges)
            {
                if (edge == null || !string.Equals(edge.Callee, nodeId, StringComparison.Ordinal)) continue;
                // Duplicate callers are kept once, in the order they are first found; Contains
                // makes this quadratic in the number of referrers.
                if (!string.IsNullOrEmpty(edge.Caller) && !referrers.Contains(edge.Caller))
                    referrers.Add(edge.Caller);
            }
            return referrers.ToArray();
        }
    }
}
