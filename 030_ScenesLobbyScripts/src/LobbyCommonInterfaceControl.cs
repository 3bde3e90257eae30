/*
 * Forwards the documentation, download and exit UI actions to the BasicUiInteractionHelperControl
 * on the same GameObject. The helper is fetched on every call, and RequireComponent keeps it
 * attached.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Console.Scripts;
using UnityEngine;

namespace Scenes.Lobby.Scripts
{
    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class LobbyCommonInterfaceControl : StrictMonoBehaviour
    {
        public void OpenDocumentationLocation() => GetComponent<BasicUiInteractionHelperControl>().OpenDocumentationLocation();

        public void OpenDownloadLocation() => GetComponent<BasicUiInteractionHelperControl>().OpenDownloadLocation();

        public void Exit() => GetComponent<BasicUiInteractionHelperControl>().Exit();
    }
}
