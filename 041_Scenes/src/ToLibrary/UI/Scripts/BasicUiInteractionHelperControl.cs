/*
 * Gives UI elements public methods to log out, queue the Lobby or HallOfSupporters scene, quit, or
 * open the documentation and download pages. It uses singleton scene and token managers that are
 * looked up when the component is enabled.
 */
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.SceneManager.Scripts;
using UnityEngine;
using UnityEngine.UI;
namespace ToLibrary.UI.Scripts
{
    public class BasicUiInteractionHelperControl : StrictMonoBehaviour
    {
        private BasicSceneManagerControl _sceneManager;
        private TokenManagerControl _tokenManager;
        protected override void OnEnable()
        {
            base.OnEnable();
            // Looked up on every enable, so the methods below need the component to have been
            // enabled at least once.
            _sceneManager = this.GetSingleInstanceComponent<BasicSceneManagerControl>();
            _tokenManager = this.GetSingleInstanceComponent<TokenManagerControl>();
        }
        public void Logout()
        {
            _tokenManager.LogOut();
        }
        public void LoadLobby()
        {
            _sceneManager.QueueScene("Scenes/Lobby");
        }
        public void LoadHallOfSupporters()
        {
            _sceneManager.QueueScene("Scenes/HallOfSupporters");
        }
        public void Exit()
        {
            // Ignored in the Unity Editor; it only takes effect in a built player.
            Application.Quit();
        }
        public void OpenDocumentationLocation()
        {
            // Opens the address with the operating system's default handler.
            Application.OpenURL("https://docs.product.example");
        }
        public void OpenDownloadLocation()
        {
            Application.OpenURL("https://docs.product.example/apm/3d/");
        }
    }
}
