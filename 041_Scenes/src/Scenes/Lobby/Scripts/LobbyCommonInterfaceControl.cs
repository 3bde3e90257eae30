/*
 * Gives UI buttons documentation, download and exit actions, each passed on to the
 * BasicUiInteractionHelperControl that RequireComponent keeps on the same game object.
 */
#nullable enable
namespace Scenes.Lobby.Scripts
{
    using IF.Unity.Engine.Scripts;
    using ToLibrary.UI.Scripts;
    using UnityEngine;

    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class LobbyCommonInterfaceControl : StrictMonoBehaviour
    {
        public void OpenDocumentationLocation()
        {
            this.GetComponent<BasicUiInteractionHelperControl>().OpenDocumentationLocation();
        }

        public void OpenDownloadLocation()
        {
            this.GetComponent<BasicUiInteractionHelperControl>().OpenDownloadLocation();
        }

        public void Exit()
        {
            this.GetComponent<BasicUiInteractionHelperControl>().Exit();
        }
    }
}
