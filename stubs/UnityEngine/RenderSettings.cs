// Stand-in for the engine's UnityEngine.RenderSettings: the scene's render settings the code sets (the skybox
// material), held as set. Nothing is drawn.
namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }
}
