// Stand-in for the High Definition Render Pipeline package: the pipeline asset and the HDRI Sky volume override
// (cubemap, distortion and scroll speed). Values are held; no sky is drawn.
namespace UnityEngine.Rendering.HighDefinition
{
    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
    }

    public class HDRISky : VolumeComponent
    {
        public enum DistortionMode { None, Procedural, Flowmap }

        public VolumeParameter<Cubemap> hdriSky = new VolumeParameter<Cubemap>();
        public VolumeParameter<DistortionMode> distortionMode = new VolumeParameter<DistortionMode>();
        public WindSpeedParameter scrollSpeed = new WindSpeedParameter();
    }

    public abstract class WindParameter : VolumeParameter<WindParameter.WindParamaterValue>
    {
        public enum WindOverrideMode { Custom, Global, Additive, Multiply }

        public struct WindParamaterValue
        {
            public WindOverrideMode mode;
            public float customValue;
        }

        protected WindParameter(WindParamaterValue value) : base(value) { }
    }

    public sealed class WindSpeedParameter : WindParameter
    {
        public WindSpeedParameter() : base(new WindParamaterValue { mode = WindOverrideMode.Global, customValue = 100f }) { }
    }
}
