using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Diagnostics.Scripts.Layout;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// The single place that answers "what state is this facility in, and how should it look?", merging the
    /// backend's state with the local error window and call-failure annotation.
    /// </summary>
    public static class FacilityStateSource
    {
        /// <summary>
        /// Whether a call failure is shown; with a backend state, the facility counts as a phantom only when the
        /// backend says so.
        /// </summary>
        public static bool ShowsCallFailure(ServerNodeLook? server, bool inLocalErrorWindow, bool isPhantom)
        {
            // A backend state overrides the local phantom flag: the backend presentation alone
            // decides whether the facility counts as a phantom here.
            return DependencyCallFailure.ShowsFailure(inLocalErrorWindow,
                server.HasValue ? server.Value.Presentation == ServerStatePresentation.Phantom : isPhantom);
        }

        /// <summary>Whether the facility is in its local error window.</summary>
        public static bool IsInErrorState(ServerNodeLook? server, bool inLocalErrorWindow)
        {
            // Only the local error window decides; the backend state does not change this answer.
            return inLocalErrorWindow;
        }

        /// <summary>
        /// A facility with a backend state is never idle; otherwise the local idle verdict holds.
        /// </summary>
        public static bool IsIdle(ServerNodeLook? server, bool locallyIdle)
        {
            return server == null && locallyIdle;
        }

        /// <summary>
        /// A settled state holds still: a healthy platform never fades, any other backend state is pinned out of the
        /// fade, and without one the effects follow traffic when asked to.
        /// </summary>
        public static float EffectsIdleSeconds(ServerNodeLook? server, bool effectsFollowTraffic, float idleSeconds)
        {
            if (server != null)
            {
                // Healthy returns 0 so it never fades; any other backend state returns
                // float.MaxValue, so no idle timer can ever reach it.
                return server.Value.Presentation == ServerStatePresentation.Healthy ? 0f : float.MaxValue;
            }

            // With no backend state, effects fade after idleSeconds only when they follow traffic;
            // otherwise 0 keeps them still.
            return effectsFollowTraffic ? idleSeconds : 0f;
        }

        /// <summary>
        /// The plaque's block, in one place so the plaque and an unselected node cannot show different appearances
        /// for the facility they both describe.
        /// </summary>
        public static FacilityBlockLook Block(ServerNodeLook? server, bool showsCallFailure, bool isInstrumented,
            bool isIdle)
        {
            // A call failure beats the backend's state, so a failing facility shows Failed
            // whatever the backend says.
            if (server != null)
            {
                return showsCallFailure ? FacilityBlockLook.Failed : ServerBlock(server.Value.Presentation);
            }

            if (showsCallFailure)
            {
                return FacilityBlockLook.Failed;
            }

            // Without a backend state, an uninstrumented facility shows NoData before the idle
            // check, since it has no traffic to judge.
            if (!isInstrumented)
            {
                return FacilityBlockLook.NoData;
            }

            return isIdle ? FacilityBlockLook.Idle : FacilityBlockLook.Processed;
        }

        /// <summary>The backend's readout under a call failure: the failure, like every other loss of a measurement.</summary>
        public static FacilityNeonLook ServerNeon(ServerStatePresentation presentation, bool showsCallFailure)
        {
            return showsCallFailure ? FacilityNeonLook.Error : ServerNeon(presentation);
        }

        public static FacilityNeonLook ServerNeon(ServerStatePresentation presentation)
        {
            // The default presentation means no state has arrived yet, so the neon stays off.
            if (presentation == default(ServerStatePresentation))
            {
                return FacilityNeonLook.Off;
            }

            // Every non-healthy backend state, phantom included, shows the idle neon.
            return presentation == ServerStatePresentation.Healthy ? FacilityNeonLook.Success : FacilityNeonLook.Idle;
        }

        public static FacilityBlockLook ServerBlock(ServerStatePresentation presentation)
        {
            switch (presentation)
            {
                case ServerStatePresentation.Healthy:
                    return FacilityBlockLook.Processed;

                case ServerStatePresentation.Indeterminate:
                    return FacilityBlockLook.Lost;

                // Phantom, Dependency and any other state draw the NoData block; only
                // Indeterminate draws Lost.
                default:
                    return FacilityBlockLook.NoData;
            }
        }
    }
}
