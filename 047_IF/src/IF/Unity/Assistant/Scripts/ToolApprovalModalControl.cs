namespace IF.Unity.Assistant.Scripts
{
    using System;
    using System.Collections;
    using System.Text;
    using IF.AI.Assistant.Abstractions.Tools;
    using IF.Unity.Threading.Tasks.Scripts;
    using IF.Unity.UI.Dialog.Scripts;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    ///     The modal asking whether Tessa may run a tool.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The text shown comes from <see cref="ToolApprovalView" />, so the modal and anything else that shows a
    ///         request cannot describe it differently.
    ///     </para>
    ///     <para>
    ///         A request that arrives while another is already shown is queued and shown afterwards, rather than the
    ///         second one taking the text of the first: the binding talks to a running agent in the background, so two
    ///         can arrive at once.  Closing the dialog another way - Escape, or <c>Close</c> from outside - is a refusal,
    ///         and the next request is shown once the dialog has actually closed, not in the same frame.
    ///     </para>
    /// </remarks>
    public class ToolApprovalModalControl
        : ModalDialogControl
    {
        /// <summary>
        ///     The request queue behind this modal, kept apart from Unity so the rule can be tested without a scene.
        /// </summary>
        private readonly ToolApprovalQueue _queue = new ToolApprovalQueue();

        /// <summary>
        ///     Displays what the tool is, who asked, and with what.
        /// </summary>
        public TMP_Text? PurposeLabel;

        /// <summary>
        ///     Displays the payload on its own.
        /// </summary>
        /// <remarks>
        ///     Optional: <see cref="PurposeLabel" /> on its own still works.  When it is absent the payload is shown
        ///     after the purpose, so a prefab that has not been given one loses nothing, and one that has separates the
        ///     question from the thing being decided on.
        /// </remarks>
        public TMP_Text? PayloadLabel;

        /// <summary>
        ///     Allows the tool.
        /// </summary>
        /// <remarks>
        ///     Disabled when the view cannot be approved, because a payload that was clipped is not something to be asked
        ///     about until it can be read in full.
        /// </remarks>
        public Button? AllowButton;

        /// <summary>
        ///     The request currently shown, or null when none is.
        /// </summary>
        private long? _shownId;

        /// <summary>
        ///     Shows <paramref name="request" />, or queues it behind the one already shown.
        /// </summary>
        /// <param name="request">What Tessa wants to run.</param>
        /// <param name="onDecision">Receives whether it may run.  Receives false at once if the request is null.</param>
        public void Show(ToolInvocationRequest? request, Action<bool> onDecision)
        {
            // A null request is refused without touching the queue, so nothing is shown for it.
            if (request is null)
            {
                onDecision?.Invoke(false);
                return;
            }

            // The view is built here, on the calling thread, before the work is handed to the main
            // thread.
            this.Enqueue(ToolApprovalView.ForTool(request), onDecision);
        }

        /// <summary>
        ///     Shows a question that is not about a tool, or queues it behind the one already shown.
        /// </summary>
        /// <param name="title">What the dialog is about, or null for the default title.</param>
        /// <param name="question">The question asked.</param>
        /// <param name="details">The value being decided on, shown on its own.</param>
        /// <param name="onDecision">Receives whether it was allowed.</param>
        public void Ask(string? title, string question, string details, Action<bool> onDecision)
        {
            this.Enqueue(ToolApprovalView.ForQuestion(title, question, details), onDecision);
        }

        /// <summary>
        ///     Refuses the request shown and every request waiting, and closes the dialog.
        /// </summary>
        /// <remarks>
        ///     The work runs on the main thread, like everything else that touches the component.
        /// </remarks>
        public void Withdraw()
        {
            this.RunUiSafe(
                () =>
                {
                    // Cleared before DenyAll and Close, so OnClosed finds nothing shown and does
                    // not refuse a second time.
                    this._shownId = null;
                    this._queue.DenyAll();
                    this.Close();
                });
        }

        /// <summary>
        ///     Adds one request and shows it if nothing is.
        /// </summary>
        private void Enqueue(ToolApprovalView view, Action<bool> onDecision)
        {
            // The queue rejects a null answer, so a caller that passes none gets a callback that
            // discards the decision.
            var answer = onDecision ??
                         new Action<bool>(
                             _ =>
                             {
                             });

            this.RunUiSafe(
                () =>
                {
                    // Enqueue and the shown check run together on the main thread, so two requests
                    // arriving at once cannot both be presented.
                    this._queue.Enqueue(view, answer);
                    if (this._shownId is null)
                    {
                        this.Present();
                        return;
                    }

                    this.RefreshWaiting();
                });
        }

        /// <summary>
        ///     Puts the current queue request in front of the user.
        /// </summary>
        private void Present()
        {
            var request = this._queue.Current;
            if (request is null)
            {
                this._shownId = null;
                return;
            }

            // _shownId is set before Open so that a close raised during opening refuses this
            // request rather than finding nothing shown.
            this._shownId = this._queue.CurrentId;
            // Set before the text is assigned, so the untrusted text is never parsed for tags.
            this.SetPlainText();

            this.Title.text = request.Title ?? this.DefaultTitle;
            var purpose = this.Purpose(request);
            if (this.PayloadLabel is not null)
            {
                this.PayloadLabel.text = request.Arguments;
                if (this.PurposeLabel is not null)
                {
                    this.PurposeLabel.text = purpose;
                }
            }
            else if (this.PurposeLabel is not null)
            {
                // With only one label the payload goes after the purpose, so the arguments are
                // still always shown.
                this.PurposeLabel.text = purpose + Environment.NewLine + request.Arguments;
            }

            if (this.AllowButton is not null)
            {
                // The queue also masks an allow for a view that cannot be approved, so this is the
                // visible half of the same rule.
                this.AllowButton.interactable = request.CanApprove;
            }

            this.Open();
        }

        /// <summary>
        ///     The question, who asked for it, and how many are waiting behind it.
        /// </summary>
        /// <remarks>
        ///     Kept as its own text even when there is a payload field, so a reader knows what a value is without
        ///     scrolling past it to get there.
        /// </remarks>
        private string Purpose(ToolApprovalView view)
        {
            var purpose = new StringBuilder(view.Question);
            foreach (var fact in view.Facts)
            {
                purpose.Append(Environment.NewLine).Append(fact);
            }

            if (view.Blocked is not null)
            {
                purpose.Append(Environment.NewLine).Append(view.Blocked);
            }

            // Counts only the requests behind the one shown; a single request adds no line.
            if (this._queue.Waiting > 0)
            {
                purpose.Append(Environment.NewLine).Append(ToolApprovalWords.Waiting(this._queue.Waiting));
            }

            return purpose.ToString();
        }

        /// <summary>
        ///     Updates the count of waiting requests, when the view shown has a label of its own for it.
        /// </summary>
        private void RefreshWaiting()
        {
            // With only the purpose label there is no re-reading this without redoing the payload, and the count is
            // corrected the next time someone is asked.  With both labels the count is corrected straight away.
            var request = this._queue.Current;
            // Only with both labels, since rewriting a lone purpose label would drop the payload
            // appended to it.
            if (request is not null && this.PurposeLabel is not null && this.PayloadLabel is not null)
            {
                this.PurposeLabel.text = this.Purpose(request);
            }
        }

        /// <summary>
        ///     Stops a label interpreting rich text tags in what it is shown.
        /// </summary>
        /// <remarks>
        ///     The payload and most of the purpose come from outside and are shown as raw text.  Set each time rather
        ///     than once, so it does not depend on how the prefab was saved.
        /// </remarks>
        private void SetPlainText()
        {
            if (this.PurposeLabel is not null)
            {
                this.PurposeLabel.richText = false;
            }

            if (this.PayloadLabel is not null)
            {
                this.PayloadLabel.richText = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Registered on enable and removed only on destroy, so enabling more than once adds
            // the listener more than once.
            this.OnDialogClosed.AddListener(this.OnClosed);
        }

        protected override void OnDestroy()
        {
            this.OnDialogClosed.RemoveListener(this.OnClosed);
            // Every caller still waiting gets its single refusal when the dialog is destroyed,
            // instead of hanging until the broker's timeout.
            this._queue.DenyAll();
            base.OnDestroy();
        }

        /// <summary>
        ///     Allows the request shown.  A request whose view cannot be approved is still refused.
        /// </summary>
        public void OnAllow()
        {
            this.Decide(true);
        }

        /// <summary>
        ///     Refuses the request shown.
        /// </summary>
        public void OnDeny()
        {
            this.Decide(false);
        }

        /// <summary>
        ///     Reports the decision for the shown request and moves on to the next.
        /// </summary>
        private void Decide(bool allow)
        {
            if (this._shownId is { } id)
            {
                // The decision goes by id, so a click meant for a request that has already been
                // answered is ignored by the queue.
                this._queue.Decide(id, allow);
            }

            // The shown request is cleared here; the dialog's own close path then finds nothing to
            // refuse and moves on to the next.
            this._shownId = null;
        }

        /// <summary>
        ///     The dialog closed without an answer: refuse it, and show the next request after the close has finished.
        /// </summary>
        private void OnClosed()
        {
            if (this._shownId is { } id)
            {
                // A close without Allow or Deny is a refusal for the request that was shown.
                this._queue.Decide(id, false);
            }

            this._shownId = null;

            // Not presented here: reopening in the same frame as the close would be undone by the
            // close still in progress.
            if (this._queue.Current is not null && this.isActiveAndEnabled)
            {
                this.StartCoroutine(this.PresentNextFrame());
            }
        }

        /// <summary>
        ///     Shows the next request on the following frame, once the close that preceded it has been processed.
        /// </summary>
        private IEnumerator PresentNextFrame()
        {
            yield return null;
            // Something may have presented a request during the frame waited; it is not shown
            // twice.
            if (this._shownId is null)
            {
                this.Present();
            }
        }
    }
}
