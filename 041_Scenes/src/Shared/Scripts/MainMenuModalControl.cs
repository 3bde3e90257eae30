/*
 * Main-menu dialog whose public actions each forward to the BasicUiInteractionHelperControl on the
 * same GameObject; the RequireComponent attribute makes Unity add that component, so each
 * GetComponent call finds it.
 */
using ToLibrary.UI.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using UnityEngine;
namespace Shared.Scripts
{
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
