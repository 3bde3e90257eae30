using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using TMPro;

using IFPreferences = IF.Unity.Preferences.Scripts;

/// <summary>
/// The modal dialog shown until the agreement text, as it stands, has been accepted on this
/// machine. The user accepts it, or declines and the app quits.
///
/// What is shown and what is recorded are the same thing: the <c>EulaDocument</c> parsed from
/// <c>EulaText</c>. A newer text is a different document, so it is shown again. When the text is
/// missing or does not parse, the dialog shows <c>LoadFailedMessage</c> and offers no way past it.
///
/// The agreement arrives as markdown and is turned into TextMesh Pro markup by
/// <c>EulaTextFormatter</c>.
/// </summary>
namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// The agreement dialog.
    /// </summary>
    public class EulaAcceptanceModalControl : ModalDialogControl
    {
        /// <summary>
        /// The canon agreement, shipped verbatim. Its own "Template Version" line is the version.
        /// </summary>
        [Tooltip("The canon agreement, shipped verbatim. Its own 'Template Version' line is the version.")]
        public TextAsset EulaText;

        /// <summary>
        /// Document id written to the record.
        /// </summary>
        [Tooltip("Document id written to the record.")]
        public string DocumentId = "desktop-client-eula";

        /// <summary>
        /// Optional. Shows the version on its own; the title shows it either way.
        /// </summary>
        [Tooltip("Optional. Shows the version on its own; the title shows it either way.")]
        public TMP_Text VersionLabel;

        /// <summary>
        /// The first piece of the agreement goes here; further pieces are copies of it under the same parent.
        /// </summary>
        [Tooltip("The first piece of the agreement goes here; further pieces are copies of it under the same parent.")]
        public TMP_Text BodyTemplate;

        /// <summary>
        /// Optional. Scrolled to the top when the agreement is shown.
        /// </summary>
        [Tooltip("Optional. Scrolled to the top when the agreement is shown.")]
        public ScrollRect Scroll;

        /// <summary>
        /// Disabled when there is no agreement to accept.
        /// </summary>
        [Tooltip("Disabled when there is no agreement to accept.")]
        public Button AcceptButton;

        /// <summary>
        /// The fragment shown instead of the agreement when the document the build ships is missing
        /// or no longer parses. The app stays stuck on here until it is reinstalled.
        /// </summary>
        public string LoadFailedMessage =
            "The licence agreement could not be loaded, so RalviTor cannot start. Please reinstall RalviTor, "
            + "or contact support@vendor.example.";

        /// <summary>
        /// Raised once the agreement is accepted, now or on an earlier launch. In the Start scene,
        /// wire it to BasicSceneControl.Toggle.
        /// </summary>
        [Tooltip("Raised once the agreement is accepted, now or on an earlier launch. "
            + "In the Start scene, wire it to BasicSceneControl.Toggle.")]
        public UnityEvent OnAccepted = new UnityEvent();

        /// <summary>Turns markdown into the markup the text box draws.</summary>
        private readonly EulaTextFormatter _formatter = new EulaTextFormatter();

        /// <summary>The pieces after the first, in show order, so Close answers what Show built.</summary>
        private readonly List<TMP_Text> _bodyCopies = new List<TMP_Text>();

        /// <summary>Records the decision. Created in Start, once, because the store needs Application.persistentDataPath.</summary>
        private IFPreferences.EulaAcceptanceGate _gate;

        /// <summary>The document that is on screen, or null when none validated.</summary>
        private IFPreferences.EulaDocument _document;

        /// <summary>True while the dialog waits on a person: the player has not yet accepted or declined.</summary>
        private bool _awaitingAnswer;

        /// <summary>
        /// Runs after the base Start so the dialog's own setup is in place before the agreement
        /// decides whether to open it.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            DcScrollbarStyle.Apply(Scroll);

            // The gate is built before the document check so that Accept, which is only reachable
            // after Show, always finds it set.
            this._gate = new IFPreferences.EulaAcceptanceGate(
                new IFPreferences.EulaAcceptanceFileStore(Application.persistentDataPath));

            // A missing asset and a text without a version line are treated alike: both leave
            // _document null and end on the fallback.
            if (this.EulaText == null
                || !IFPreferences.EulaDocument.TryParse(this.DocumentId, this.EulaText.text, out this._document))
            {
                Debug.LogError(
                    "[" + nameof(EulaAcceptanceModalControl) + "] No agreement text with a version line is assigned to " + this.name
                        + "; the app cannot go on until one is.",
                    this);
                this.ShowLoadFailed();

                return;
            }

            // Already accepted means the dialog is never opened and OnAccepted fires on this same
            // Start, so listeners see one signal whichever path is taken.
            if (!this._gate.RequiresAcceptance(this._document))
            {
                Debug.Log(
                    "[" + nameof(EulaAcceptanceModalControl) + "] " + this._document + " already accepted on this machine.");
                this.OnAccepted.Invoke();

                return;
            }

            Debug.Log(
                "[" + nameof(EulaAcceptanceModalControl) + "] " + this._document + " not yet accepted on this machine. Asking.");
            // Only reached when a parsed document still needs acceptance, so _document is non-null
            // whenever the dialog waits for Accept.
            this.Show(this._document);
        }

        /// <summary>
        /// Hooked to the accept button.
        /// </summary>
        public void Accept()
        {
            // Guards against a second press or a press after the fallback; on the fallback the
            // button is also disabled, but this keeps a call from code from passing it.
            if (!this._awaitingAnswer || this._document == null)
            {
                return;
            }

            IFPreferences.EulaUser user = IFPreferences.EulaUser.FromEnvironment();
            // The document is non-null here: the guard above turns away the fallback, which has none.
            IFPreferences.EulaAcceptanceOutcome outcome = this._gate.Accept(this._document!, user);

            // Recording failures are logged but do not stop the user; the next launch finds no
            // record and asks again.
            foreach (Exception failure in outcome.Failures)
            {
                Debug.LogError(
                    "[" + nameof(EulaAcceptanceModalControl) + "] Could not record acceptance of " + this._document + " "
                        + "by " + user + ": " + failure.Message + ". The user goes on, and will be asked again next launch.",
                    this);
            }

            // Record is only read when the outcome says it was fully written.
            if (outcome.IsFullyRecorded)
            {
                Debug.Log(
                    "[" + nameof(EulaAcceptanceModalControl) + "] " + this._document + " accepted by " + user + " "
                        + "at " + outcome.Record!.AcceptedAtUtc.ToString("O") + ".");
            }

            // Only acceptance opens the app.
            this._awaitingAnswer = false;
            // The flag is cleared first because the overridden Close refuses while an answer is
            // awaited; base.Close is called directly all the same.
            base.Close();
            // Fired after closing so listeners act on a dialog that is already hidden.
            this.OnAccepted.Invoke();
        }

        /// <summary>
        /// Hooked to the decline button. The app does not start; there is nothing to fall back
        /// on, so it quits rather than sitting on a dialog that cannot proceed.
        /// </summary>
        public void Decline()
        {
            Debug.Log(
                "[" + nameof(EulaAcceptanceModalControl) + "] " + (this._document?.ToString() ?? "EULA") + " declined. Quitting.");

            // Cleared so a Close during shutdown is not refused.
            this._awaitingAnswer = false;

            // Application.Quit has no effect in the editor, so there the dialog stays up after a
            // decline.
            Application.Quit();
        }

        /// <summary>
        /// Disabled while the dialog is waiting on a person, so the only ways past it are its two
        /// buttons. The dialog still closes once it is over.
        /// </summary>
        public override void Close()
        {
            // Keeps input close actions and the base class from dismissing the dialog before the
            // user answers.
            if (this._awaitingAnswer)
            {
                return;
            }

            base.Close();
        }

        private void Show(IFPreferences.EulaDocument document)
        {
            // The title carries the version so the user sees which text they agree to even without
            // VersionLabel.
            this.Title.text = this.DefaultTitle + ", version " + document.Version;

            if (this.VersionLabel != null)
            {
                this.VersionLabel.text = "Version " + document.Version;
            }

            // The formatter may return several chunks; an empty text gives none and leaves the
            // first text box blank.
            this.SetBody(this._formatter.Format(document.Text));
            this.SetAcceptable(true);

            // Set before Open so that nothing reacting to the open can close the dialog.
            this._awaitingAnswer = true;

            this.Open();

            // The text shows the start of the agreement, not the place it was left at.
            if (this.Scroll != null)
            {
                // 1 is the top in ScrollRect's normalized position; it is set after Open so the
                // newly laid out content is scrolled.
                this.Scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Holds the dialog open on the fallback and offers no way past it. Reached only when the
        /// document the build ships is missing or cannot be parsed, which is a build fault.
        /// </summary>
        private void ShowLoadFailed()
        {
            this.SetBody(new[] { this.LoadFailedMessage });
            this.SetAcceptable(false);

            // Set so the dialog cannot be closed, while Accept stays off; only Decline leaves.
            this._awaitingAnswer = true;

            this.Open();
        }

        private void SetAcceptable(bool acceptable)
        {
            if (this.AcceptButton != null)
            {
                this.AcceptButton.interactable = acceptable;
            }
        }

        /// <summary>
        /// Rebuilds the body from scratch on each call: copies from an earlier call are destroyed
        /// and the template is reused for the first piece.
        /// </summary>
        private void SetBody(IReadOnlyList<string> pieces)
        {
            if (this.BodyTemplate == null)
            {
                throw new InvalidOperationException(
                    nameof(EulaAcceptanceModalControl) + " on " + this.name + " has no "
                        + nameof(EulaAcceptanceModalControl.BodyTemplate) + " to show the agreement in.");
            }

            foreach (TMP_Text copy in this._bodyCopies)
            {
                // Destroy is deferred to the end of the frame, so the old copies stay visible
                // until then; the list is cleared right away so they are never reused.
                UnityEngine.Object.Destroy(copy.gameObject);
            }
            this._bodyCopies.Clear();

            this.BodyTemplate.text = pieces.Count > 0 ? pieces[0] : string.Empty;

            UnityEngine.Transform? parent = this.BodyTemplate.transform.parent;
            for (int i = 1; i < pieces.Count; i++)
            {
                // Copies share the template's parent, so a layout group there stacks them in show
                // order.
                TMP_Text copy = UnityEngine.Object.Instantiate(
                    this.BodyTemplate,
                    parent);

                copy.name = this.BodyTemplate.name + " (" + i + ")";
                copy.text = pieces[i];

                this._bodyCopies.Add(copy);
            }
        }
    }
}
