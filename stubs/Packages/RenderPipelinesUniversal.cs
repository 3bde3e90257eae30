// Stand-in for the Universal Render Pipeline package: the pipeline asset's MSAA sample count.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
    }
}
