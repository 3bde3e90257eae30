/*
 * Gives UI buttons parameterless entry points for logging out, switching scenes, quitting and
 * opening web pages. The scene manager and token manager are fetched again on each enable, so the
 * logout and scene methods need OnEnable to have run first. Quitting and opening pages go straight
 * to Unity's Application.
 */
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.SceneManager.Scripts;
using UnityEngine;

namespace IF.Unity.UI.Console.Scripts
{
    /// <summary>
    /// Helper functions for button interactions.
    /// </summary>
    public class BasicUiInteractionHelperControl : StrictMonoBehaviour
    {
        private BasicSceneManagerControl _sceneManager;
        private TokenManagerControl _tokenManager;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Both lookups run on every enable, so the references are refreshed whenever the
            // component is re-enabled.
            _sceneManager = this.GetSingleInstanceComponent<BasicSceneManagerControl>();
            _tokenManager = this.GetSingleInstanceComponent<TokenManagerControl>();
        }

        public void Logout()
        {
            _tokenManager.LogOut();
        }

        public void LoadLobby()
        {
            // The scene is queued for the scene manager rather than loaded directly here.
            _sceneManager.QueueScene("Scenes/Lobby");
        }

        public void LoadSpatialObservatory()
        {
            _sceneManager.QueueScene("Scenes/SpatialObservatory");
        }

        public void LoadHallOfSupporters()
        {
            _sceneManager.QueueScene("Scenes/HallOfSupporters");
        }

        /// <summary>
        /// Exits the application/the player.
        /// </summary>
        public void Exit()
        {
            // Unity ignores Application.Quit in the Editor, so this only exits a built player.
            Application.Quit();
        }

        /// <summary>
        /// Opens the documentation site.
        /// </summary>
        public void OpenDocumentationLocation()
        {
            // Unity hands the link to the system's default handler, usually a browser.
            Application.OpenURL("https://docs.vendor.example");
        }

        /// <summary>
        /// Opens the downloads site.
        /// </summary>
        public void OpenDownloadLocation()
        {
            Application.OpenURL("https://docs.vendor.example/products/3D/");
        }
    }
}
