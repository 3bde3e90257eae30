/*
 * Works out the MSAA sample count a camera renders with: a target texture's own setting wins;
 * otherwise the active pipeline's count (URP's, 1 for HDRP, else the quality setting) is forced to
 * 1 when the camera disallows MSAA or uses neither Forward nor VertexLit. The active pipeline
 * asset comes from the quality level, falling back to the graphics default.
 */
using UnityEngine;
using UnityEngine.Rendering;

using UniversalPipeline = UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
using HighDefPipeline = UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset;

namespace EPOOutline {
    public static class CameraUtility {
        public static int GetMSAA(Camera camera) {
            if(camera.targetTexture != null) {
                return camera.targetTexture.antiAliasing;
            }
            // Max turns a quality setting of 0 (MSAA off) into 1 sample.
            int msaa = Mathf.Max(GetRenderPipelineMSAA(), 1);

            if(!camera.allowMSAA) {
                msaa = 1;
            }

            if(camera.actualRenderingPath != RenderingPath.Forward && camera.actualRenderingPath != RenderingPath.VertexLit) {
				msaa = 1; //Only these pipelines support MSAA
			}

            return msaa;
        }

        static int GetRenderPipelineMSAA() {
            UniversalPipeline universalPipeline = PipelineFetcher.CurrentAsset as UniversalPipeline;
            if(!ReferenceEquals(universalPipeline, null)) {
                return universalPipeline.msaaSampleCount;
            }
            else if(PipelineFetcher.CurrentAsset is HighDefPipeline) {
                return 1;
            }

            return QualitySettings.antiAliasing;
        }
    }

    public static class PipelineFetcher {
        public static RenderPipelineAsset CurrentAsset {
            get {
                RenderPipelineAsset currentPipeline = QualitySettings.renderPipeline;
                if(currentPipeline == null) {
                    // No per-quality override, so use the project-wide asset.
                    currentPipeline = GraphicsSettings.defaultRenderPipeline;
                }

                return currentPipeline;
            }
        }
    }
}
