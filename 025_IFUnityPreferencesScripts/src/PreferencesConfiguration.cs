using UnityEngine;

namespace IF.Unity.Preferences.Scripts
{
    public class PreferencesConfiguration
    {
        public bool TraceBlocksVisible = true;
        
        /// <summary>
        /// Each [Range] here should match the bounds on its descriptor, because the window reads
        /// its limits from the descriptor and not from this attribute.
        /// </summary>
        [Range(0, 300)]
        public int MinimumStackDurationSeconds = 300;
        
        [Range(30, 300)]
        public int StackPossiblyLostThresholdSeconds = 200;
        
        [Range(300, 1200)]
        public int StackLostThresholdSeconds = 1200;

        [Range(10, 1000)]
        public int MaxConsumablesPerIteration = 500;
        
        public bool PhantomDetectionEnabled = true;
        
        [Range(30, 600)]
        public int PhantomNodeThresholdSeconds = 60;
        
        // Lingering stays well below the stack lost threshold. A connection that outlasts the
        // blocks behind it reads a live path back to points long since seen, which defeats
        // phantom detection.
        [Range(60, 300)]
        public int EdgeLingerSeconds = 160;
        
        [Range(360, 900)]
        public int IdleServiceRemovalSeconds = 600;
        
        public int ArmatureVariantIndex;
        public bool UseEmbeddedBrowserForSignIn;
        public bool StickyErrorBlocks;
        public bool StickyLostBlocks;
        public bool LogBlocksVisible = true;
        public bool DemoMode;
        public bool FacilitiesVisible = true;
        public bool PublishersVisible = true;
        public bool ConsumersVisible = true;
        public bool ReloadSceneOnGridSelect = true;
        public float ChatScale = 1.35f;
        public bool CheckForUpdates = true;
        public bool CheckForQualityDegradation = true;
        
        public bool DemoScreens;
        
        public bool ArrivalDiagnostics;
        
        // Test wiring behind the simulator's toggle; the window does not show these.
        public bool SimulateData;
        public int SimulatedFacilityCount = 50;
        public int SimulationTraceDelayMilliseconds = 50;
        
        // Not offered in the window.
        public string AuthenticationScheme { get; set; }
        
        public int GridMapVariantIndex { get; set; }
        
        // Unused: the chat window docks with the hand it is held in.
        public string ChatWindowPlacement { get; set; }
        public int SkyBox { get; set; }
        
        // Zero holds the sky still.
        [Range(0, 1000)]
        public int SkyDistortionSpeed = 300;

        // The rendering settings below default to leaving the project's own choice in charge.
        // A saved value is what an explicit choice looks like.
        // -1 means none: the project's quality level stays in charge.
        public int QualityLevel = -1;
        
        // -1 means none: the window mode is the platform's own default.
        public int FullScreenMode = -1;
        
        // -1 means none: the project's setting stays in charge.
        public int VSyncCount = -1;
        
        // Matching the quality level is the cheapest reading, so it is the default. 0 is a real
        // choice ("Match quality level"), not the absence of one.
        public int RenderResolution;
    }
}
