/*
 * Shows one row, either an open rename suggestion or a decided-rename history line, and turns its
 * button clicks into events that carry the row itself. Button listeners are added on enable and
 * removed on disable, so a pooled row that is hidden and shown again does not collect duplicate
 * listeners. Each Bind records which item the row shows, clearing the other kind, and asks the
 * shared RenamePanelState which status line and buttons to show. The owning panel handles the
 * events.
 */
using System;
using IF.APM.App.Http.Api.Client;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// One suggestion, or one decided-rename line, with its choices.
    /// </summary>
    /// <remarks>
    /// Reused while the list redraws. The button captions come from
    /// RenameTemporaryWords and are put on the nearest TMP_Text under
    /// each button; the button listeners are added at enable time.
    /// </remarks>
    public class RenameSuggestionRowControl : MonoBehaviour
    {
        [Header("Text (each hidden when empty)")]
        public TMP_Text TitleLabel;
        public TMP_Text BasisLabel;
        public TMP_Text WhoWhenLabel;
        public TMP_Text StateLabel;

        /// <summary>
        /// The choices, in the order they appear, with none styled as
        /// the default.
        /// </summary>
        [Header("Choices, in screen order; none styled as the default")]
        public Button YesButton;
        public Button NoButton;
        public Button NotSureButton;

        /// <summary>
        /// Shown only on a history line of a rename this person may
        /// separate again.
        /// </summary>
        [Header("After a choice")]
        public Button SeparateButton;
        public Button TryAgainButton;

        public event Action<RenameSuggestionRowControl> YesTapped;
        public event Action<RenameSuggestionRowControl> NoTapped;
        public event Action<RenameSuggestionRowControl> NotSureTapped;
        public event Action<RenameSuggestionRowControl> SeparateTapped;
        public event Action<RenameSuggestionRowControl> TryAgainTapped;

        /// <summary>
        /// Set by the suggestion Bind and cleared by the history Bind, so after any Bind at most
        /// one of Suggestion and Entry is non-null.
        /// </summary>
        public RulingProposalViewModel Suggestion { get; private set; }

        public RenameHistoryEntryViewModel Entry { get; private set; }

        private void OnEnable()
        {
            // Captions are written again each time the row is enabled.
            Listen(YesButton, OnYes, RenameTemporaryWords.Yes);
            Listen(NoButton, OnNo, RenameTemporaryWords.No);
            Listen(NotSureButton, OnNotSure, RenameTemporaryWords.NotSure);
            Listen(SeparateButton, OnSeparate, RenameTemporaryWords.SeparateThemAgain);
            Listen(TryAgainButton, OnTryAgain, RenameTemporaryWords.TryAgain);
        }

        private void OnDisable()
        {
            Unlisten(YesButton, OnYes);
            Unlisten(NoButton, OnNo);
            Unlisten(NotSureButton, OnNotSure);
            Unlisten(SeparateButton, OnSeparate);
            Unlisten(TryAgainButton, OnTryAgain);
        }

        /// <summary>
        /// Shows one open suggestion.
        /// </summary>
        public void Bind(RulingProposalViewModel suggestion, RenamePanelState state)
        {
            Suggestion = suggestion;
            Entry = null;

            var id = RenamePanelState.IdOf(suggestion);
            SetText(TitleLabel, RenameTemporaryWords.Question(suggestion));
            SetText(BasisLabel, suggestion?.Basis);
            SetText(WhoWhenLabel, RenameTemporaryWords.SuggestedBy(suggestion));
            // The status line comes from the state for this id; an empty line hides the label.
            SetText(StateLabel, state.RowLine(id));

            // Yes, No and Not sure show or hide together.
            var open = state.ShowChoices(suggestion);
            SetActive(YesButton, open);
            SetActive(NoButton, open);
            SetActive(NotSureButton, open);
            // Separate belongs only to history lines, so it is always hidden on a suggestion.
            SetActive(SeparateButton, false);
            SetActive(TryAgainButton, state.ShowTryAgain(id));
        }

        /// <summary>
        /// Shows one decided rename.
        /// </summary>
        public void Bind(RenameHistoryEntryViewModel entry, RenamePanelState state)
        {
            Suggestion = null;
            Entry = entry;

            var id = RenamePanelState.IdOf(entry);
            var result = state.RowLine(id);
            SetText(TitleLabel, null);
            SetText(BasisLabel, null);
            SetText(WhoWhenLabel, null);
            // The state's line for this id comes first. Without one, the entry's own decided
            // wording is shown, and an unknown history kind gives empty text, which hides the
            // label.
            SetText(StateLabel, string.IsNullOrEmpty(result)
                ? RenameTemporaryWords.Decided(entry)
                : result);
            SetActive(YesButton, false);
            SetActive(NoButton, false);
            SetActive(NotSureButton, false);
            SetActive(SeparateButton, state.ShowSeparate(entry));
            SetActive(TryAgainButton, state.ShowTryAgain(id));
        }

        private void OnYes() => YesTapped?.Invoke(this);

        private void OnNo() => NoTapped?.Invoke(this);

        private void OnNotSure() => NotSureTapped?.Invoke(this);

        private void OnSeparate() => SeparateTapped?.Invoke(this);

        private void OnTryAgain() => TryAgainTapped?.Invoke(this);

        private static void Listen(Button button, UnityEngine.Events.UnityAction action,
            string caption)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.AddListener(action);
            // The includeInactive argument lets this find the caption even when the caption object
            // is inactive.
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = caption;
            }
        }

        private static void Unlisten(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

        private static void SetText(TMP_Text label, string text)
        {
            if (label == null)
            {
                return;
            }

            // Null text is written as empty, and the label is hidden whenever its text is empty.
            label.text = text ?? string.Empty;
            label.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        private static void SetActive(Button button, bool active)
        {
            if (button != null)
            {
                button.gameObject.SetActive(active);
            }
        }
    }
}
