namespace IF.Unity.Assistant.Scripts
{
    using System;
    using IF.Unity.Threading.Tasks.Scripts;
    using IF.Unity.UI.Dialog.Scripts;
    using TMPro;

    /// <summary>
    ///     The modal asking whether the persona may send something of the user's away (the localization consent).
    /// </summary>
    /// <remarks>
    ///     One question at a time: a new one refuses the one still shown.  Closing the dialog without an answer is a
    ///     refusal.  Connected to the broker by <see cref="AssistantBootstrapper" />.
    /// </remarks>
    public class PersonaConsentModalControl : ModalDialogControl
    {
        /// <summary>What the consent is for.</summary>
        public TMP_Text? PurposeLabel;

        /// <summary>A preview of what would be sent, shown as plain text.</summary>
        public TMP_Text? PayloadLabel;

        private Action<bool>? _pending;

        public void Show(string purpose, string payloadPreview, Action<bool> onDecision)
        {
            this.RunUiSafe(
                () =>
                {
                    this.Decide(false);
                    this._pending = onDecision;
                    this.Title.text = this.DefaultTitle;
                    if (this.PurposeLabel is not null)
                    {
                        this.PurposeLabel.richText = false;
                        this.PurposeLabel.text = purpose;
                    }

                    if (this.PayloadLabel is not null)
                    {
                        this.PayloadLabel.richText = false;
                        this.PayloadLabel.text = payloadPreview;
                    }

                    this.Open();
                });
        }

        public void OnAllow()
        {
            this.Decide(true);
            this.Close();
        }

        public void OnDeny()
        {
            this.Decide(false);
            this.Close();
        }

        private void Decide(bool allow)
        {
            var pending = this._pending;
            this._pending = null;
            pending?.Invoke(allow);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            this.OnDialogClosed.AddListener(this.OnClosed);
        }

        protected override void OnDestroy()
        {
            this.OnDialogClosed.RemoveListener(this.OnClosed);
            this.Decide(false);
            base.OnDestroy();
        }

        private void OnClosed() => this.Decide(false);
    }
}
