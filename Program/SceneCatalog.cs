using UnityEngine.StandIn;

namespace Program
{
    /// <summary>The scenes in the build, each composed in code by its builder.</summary>
    public static class SceneCatalog
    {
        public static void RegisterAll()
        {
            Engine.RegisterScene("Scenes/Loading", Scenes.LoadingScene.Build);
        }
    }
}
