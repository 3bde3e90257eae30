using UnityEngine.StandIn;

namespace Program
{
    /// <summary>The scenes in the build, each composed in code by its builder.</summary>
    public static class SceneCatalog
    {
        public static void RegisterAll()
        {
            Engine.RegisterScene("Scenes/Loading", Scenes.LoadingScene.Build);
            Engine.RegisterScene("Scenes/Login", Scenes.LoginScene.Build);
            Engine.RegisterScene("Scenes/Lobby", Scenes.LobbyScene.Build);
            // Sign-in goes on to LoginMenuModalControl.SuccessfulLoginRedirectSceneName, "world": the lobby.
            Engine.RegisterScene("world", Scenes.LobbyScene.Build);
            Engine.RegisterScene("Scenes/Grid", Scenes.GridScene.Build);
            Engine.RegisterScene("Scenes/HallOfSupporters", Scenes.HallOfSupportersScene.Build);
        }
    }
}
