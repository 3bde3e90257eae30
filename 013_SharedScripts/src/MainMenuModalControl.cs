/*
 * Provides a main-menu modal whose public methods each forward one action to the
 * BasicUiInteractionHelperControl on the same GameObject.
 */
using IF.Unity.UI.Console.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using UnityEngine;

namespace Shared.Scripts
{
    /// <summary>
    /// RequireComponent makes Unity add the helper together with this component, so each
    /// GetComponent call below finds it.
    /// </summary>
    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class MainMenuModalControl : ModalDialogControl
    {
        public void LoadLobby()
        {
            GetComponent<BasicUiInteractionHelperControl>().LoadLobby();
        }

        public void OpenDocumentationLocation()
        {
            GetComponent<BasicUiInteractionHelperControl>().OpenDocumentationLocation();
        }

        public void OpenDownloadLocation()
        {
            GetComponent<BasicUiInteractionHelperControl>().OpenDownloadLocation();
        }

        public void Logout()
        {
            GetComponent<BasicUiInteractionHelperControl>().Logout();
        }

        public void Exit()
        {
            GetComponent<BasicUiInteractionHelperControl>().Exit();
        }
    }
}
