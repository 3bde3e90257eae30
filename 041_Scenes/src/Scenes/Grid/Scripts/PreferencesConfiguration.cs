using UnityEngine;

namespace Scenes.Grid.Scripts
{
    /// <summary>
    ///     Preferences settings and file management.
    /// </summary>
    public class PreferencesConfiguration
    {
        /// <summary>
        ///     Visual representation of Larry for second container level.
        /// </summary>
        public int ArmatureVariantIndex;

        /// <summary>
        /// Not marked with a range; any value stored in the file is accepted as is.
        /// </summary>
        public string AuthenticationScheme { get; set; }

        /// <summary>
        ///     Maximum number of atoms (traces) that can be consumed per cycle.
        ///     Prevents maximum dynamic stack depth exceeded while larry is
        ///     heavily loaded with data.
        /// </summary>
        [Range(10, 1_000)] public int MaxConsumablesPerIteration = 200;

        /// <summary>
        ///     Minimum duration between operations of the same facility that
        ///     ensures the visual stack is created.  This prevents the screen
        ///     from filling up with many thousands of tiny segments when real-time
        ///     tracing is occurring on a production application containing many
        ///     high-speed services.
        /// </summary>
        [Range(0, 300)] public int MinimumStackDurationSeconds = 30;

        /// <summary>
        ///     Current map provider chosen by the player (spiral or channel brackets).
        /// </summary>
        public int GridMapVariantIndex { get; set; }

        public bool DemoMode;

        public bool SimulateData;

        /// <summary>
        /// Stacks that haven't been updated for this period will turn their status to Possibly Lost.
        /// This should be at least a factor of your shortest instrumentations, and a factor of
        /// your diagnostic throttling frequency.
        /// </summary>
        [Range(30, 300)] public int StackPossiblyLostThresholdSeconds = 30;

        public bool StickyErrorBlocks;

        public bool StickyLostBlocks;
        public bool TraceBlocksVisible = true;

        /// <summary>
        /// Stacks that have been idle for some time are dropped from the scene, allowing Larry the
        /// legend to process the next block.
        /// </summary>
        [Range(300, 1200)]
        public int StackLostThresholdSeconds = 60;

        public int SkyBox { get; set; }
        public bool LogBlocksVisible = true;

        public bool FacilitiesVisible = true;

        public bool PublishersVisible = true;

        public bool ConsumersVisible = true;

        public bool LarryTheLegendMonumentVisible = true;

        /// <summary>
        /// Reload the scene when the grid type selection is changed, or dynamically update the visualization.
        /// This defaults to true due to an unexpected transform markers offset when using Bracket blocks until
        /// the database has been cleared (which generally takes 30+ hours) so reverting the visualization is explicitly
        /// prevented in the UI for now.
        /// </summary>
        public bool ReloadSceneOnGridSelect = true;

        /// <summary>
        /// Approximate number of facilities to render when SimulateData is enabled.
        /// Simulated spans are synthesized per facility with a stack, children,
        /// and a single link to an upstream facility — identical in shape to
        /// production spans so the webGL viewer can run end-to-end locally
        /// without a reachable ADX cluster or OTel collector.
        /// </summary>
        public int SimulatedFacilityCount = 50;

        /// <summary>
        /// Delay between synthetic top-level traces during simulation. Gives the
        /// snapshot bars a continuous flow to animate against. Only applies when
        /// SimulateData is on.
        /// </summary>
        public int SimulationTraceDelayMilliseconds = 50;
    }
}
