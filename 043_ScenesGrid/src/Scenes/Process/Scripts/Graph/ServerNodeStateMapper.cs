using IF.APM.Identity.Keys;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Diagnostics.Scripts.Layout;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Maps the authority's replacement state labels for a facility to the plaque's presentation. The backend owns the
    /// semantics; this only chooses colours and status labels.
    /// </summary>
    public static class ServerNodeStateMapper
    {
        /// <summary>
        /// Maps one backend state to a plaque look; a missing state and an edge state both read as
        /// "no state yet", so edges never colour a node.
        /// </summary>
        public static ServerNodeLook Map(LayoutSubjectState state)
        {
            if (state == null || state.IsEdge)
            {
                return ServerNodeLook.NoStateYet;
            }

            // Any state value this switch does not list also falls back to NoStateYet rather than
            // guessing a colour.
            switch (state.State)
            {
                case LayoutPlatformState.Healthy:
                    return new ServerNodeLook(ServerStatePresentation.Healthy);

                case LayoutPlatformState.Dependency:
                    return new ServerNodeLook(ServerStatePresentation.Dependency);

                case LayoutPlatformState.Phantom:
                    // Only the phantom look carries a phantom reason; the other looks leave it
                    // unset.
                    return new ServerNodeLook(ServerStatePresentation.Phantom, phantomReason: state.PhantomReason);

                case LayoutPlatformState.Indeterminate:
                    // Only the indeterminate look carries the backend's indeterminate reason.
                    return new ServerNodeLook(ServerStatePresentation.Indeterminate,
                        indeterminateReason: state.IndeterminateReason);

                default:
                    return ServerNodeLook.NoStateYet;
            }
        }

        /// <summary>The status tag drawn on the plaque, under the name tag.</summary>
        public static string PhantomStateTag(LayoutPhantomReason? reason)
        {
            // No reason means no status tag, so the plaque shows just the name and the phantom
            // tag.
            if (reason == null)
            {
                return null;
            }

            switch (reason.Value)
            {
                case LayoutPhantomReason.NoConsumer:
                    return "no-consumer";

                case LayoutPhantomReason.NoServer:
                    return "no-server";

                case LayoutPhantomReason.NotConsuming:
                    return "not-consuming";

                case LayoutPhantomReason.NotAnswering:
                    return "not-answering";

                case LayoutPhantomReason.Unread:
                    return "unread";

                case LayoutPhantomReason.Unanswered:
                    return "unanswered";

                // An unlisted reason gets no tag rather than a made-up one.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The plaque tags of a phantom facility: the name the plaque already had (or the facility key when it had
        /// none), the phantom tag, and the reason's status tag when there is one.
        /// </summary>
        public static string[] PhantomTags(string existingName, string facilityKey, LayoutPhantomReason? reason)
        {
            // A blank or whitespace-only name falls back to the facility key; either is clipped to
            // 64 characters through RichTextSafe before it reaches the plaque.
            string sideName = RichTextSafe.Text(string.IsNullOrWhiteSpace(existingName) ? facilityKey : existingName, 64);
            string stateTag = PhantomStateTag(reason);

            // Always two tags, or three when the reason has a status tag, e.g. { "orders",
            // "phantom", "no-server" }.
            return stateTag == null
                ? new[] { sideName, "phantom" }
                : new[] { sideName, "phantom", stateTag };
        }
    }
}
