/*
 * Shows a modal with a URL and opens that URL in the default browser only once the user confirms;
 * UrlPrompt stores and displays the address and opens the dialog, OpenPromptedUrl launches it, and
 * Close clears it.
 */
namespace Shared.Scripts
{
    using IF.Unity.UI.Dialog.Scripts;
    using TMPro;
    using UnityEngine;

    public class OpenUrlDialogDialogModalControl : ModalDialogControl
    {
        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();

        public TMP_Text UrlValueLabel;

        private string _url;

        public void UrlPrompt(string url)
        {
            this._url = url;
            this.UrlValueLabel.text = this._url;

            this.IsOpen = true;
        }

        public void OpenPromptedUrl()
        {
            // Returns without opening anything when no URL was given or Close has already cleared
            // it.
            if (string.IsNullOrWhiteSpace(this._url))
            {
                return;
            }

            Application.OpenURL(this._url);

            this.IsOpen = false;
        }

        public override void Close()
        {
            base.Close();

            this._url = string.Empty;
        }
    }
}
