using System;

using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Object = UnityEngine.Object;

using IF.Unity.Engine.Scripts;

namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// A modal dialog that shows a URL the user picked and, only on explicit confirmation, opens it
    /// in the system browser, so the player sees the address and decides, instead of a click
    /// silently opening a browser.
    /// </summary>
    public class OpenUrlModalControl : ModalDialogControl, IUrlPrompt
    {
        [Tooltip("Shows the normalized URL so the player sees what will open before commit; optional.")]
        public TMP_Text? UrlValueLabel;

        private string _url;
        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();

        /// <summary>
        /// Shows the modal ahead of a browser launch. Refuses anything that is not an http or https
        /// address, so a `mailto:` or `javascript:` link never reaches a button.
        /// </summary>
        public void UrlPrompt(string url)
        {
            string normalized;
            // Non-web schemes are refused here, so the label and _url never hold one.
            if (!WebLink.TryNormalize(url, out normalized))
            {
                Debug.LogWarning("[OpenUrlModalControl] Refused a link that is not an http(s) address.");
                return;
            }

            this._url = normalized;

            // The address is shown as plain text, so no markup in it is drawn.
            if (this.UrlValueLabel != null)
            {
                this.UrlValueLabel.richText = false;
                this.UrlValueLabel.text = WebLink.Display(normalized);
            }

            this.IsOpen = true;
        }

        /// <summary>
        /// Opens the prompted address in the system browser, if it is a web address.
        /// </summary>
        public void OpenPromptedUrl()
        {
            // Checked again because _url is empty after a close, and the button may be pressed
            // after that.
            if (!WebLink.IsWeb(this._url))
            {
                return;
            }

            Application.OpenURL(this._url);
        }

        /// <summary>
        /// Clears the prompt on every close, however the dialog closes.
        /// </summary>
        public override void Close()
        {
            // Closing first, then clearing, so a later OpenPromptedUrl finds nothing to open.
            base.Close();
            this._url = string.Empty;
        }
    }
}
