/*
 * Holds the UI state of a panel that lists open rename proposals and past rulings, with rows keyed
 * by Guid. Read and ReadFailed take the result of a fetch. Begin, Answered and Cancelled bracket
 * each save request. A successful answer keeps its row in the saving state until the next Read or
 * ReadFailed, so the row shows "Saving..." until fresh data arrives. A failure either stores a
 * retry entry for the row or becomes a panel-wide notice that is shown on the next read. LeaveOpen
 * hides a row's choices until BeginVisit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.App.Http.Api.Client;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public sealed class RenamePanelState
    {
        /// <summary>
        /// Ids with a request in flight, or saved but waiting for the next refresh.
        /// </summary>
        private readonly HashSet<Guid> _saving = new HashSet<Guid>();
        /// <summary>
        /// Ids whose save succeeded. SettleAnswered removes them from _saving and then clears this
        /// set.
        /// </summary>
        private readonly HashSet<Guid> _answered = new HashSet<Guid>();
        private readonly HashSet<Guid> _leftThisVisit = new HashSet<Guid>();
        /// <summary>
        /// The failed action, its key and the user-facing text for each id that can be retried.
        /// </summary>
        private readonly Dictionary<Guid, (string action, string key, string note)> _tryAgain = new Dictionary<Guid, (string, string, string)>();
        private IReadOnlyList<RulingProposalViewModel> _open = Array.Empty<RulingProposalViewModel>();
        private IReadOnlyList<RenameHistoryEntryViewModel> _history = Array.Empty<RenameHistoryEntryViewModel>();
        /// <summary>
        /// Failure text held back until the next Read or ReadFailed shows it as Status.
        /// </summary>
        private string _notice;

        public IReadOnlyList<RulingProposalViewModel> Suggestions => _open;
        public IReadOnlyList<RenameHistoryEntryViewModel> History => _history;
        public string Status { get; private set; } = string.Empty;
        public bool ShowPanel => _open.Count > 0 || _history.Count > 0 || !string.IsNullOrEmpty(Status);
        public bool ShowHistoryHeading => _history.Count > 0;
        public bool ShowMarker => _open.Count > 0;

        /// <summary>
        /// A null entry or a null id maps to Guid.Empty.
        /// </summary>
        public static Guid IdOf(RulingProposalViewModel p) => p?.ProposalSecondaryId ?? Guid.Empty;

        public static Guid IdOf(RenameHistoryEntryViewModel e) => e?.RulingSecondaryId ?? Guid.Empty;

        public bool IsSaving(Guid id) => _saving.Contains(id);

        public bool IsLeftOpen(Guid id) => _leftThisVisit.Contains(id);

        /// <summary>
        /// Priority is saving, then left open, then the retry note, then empty.
        /// </summary>
        public string RowLine(Guid id)
        {
            if (_saving.Contains(id)) return "Saving...";
            if (_leftThisVisit.Contains(id)) return "Left open. Anyone on this grid can still decide.";
            return _tryAgain.TryGetValue(id, out var failed) ? failed.note : string.Empty;
        }

        public bool ShowChoices(RulingProposalViewModel p) => p != null
            && !_saving.Contains(IdOf(p)) && !_leftThisVisit.Contains(IdOf(p));

        /// <summary>
        /// Requires CanSeparateAgain to be exactly true, so a null value hides the action.
        /// </summary>
        public bool ShowSeparate(RenameHistoryEntryViewModel e) => e != null
            && e.CanSeparateAgain == true && e.RulingSecondaryId != null && !_saving.Contains(IdOf(e));

        public bool ShowTryAgain(Guid id) => _tryAgain.ContainsKey(id) && !_saving.Contains(id);

        public void BeginVisit() => _leftThisVisit.Clear();

        /// <summary>
        /// Dropping the retry entry means a later Begin for this id gets a fresh key.
        /// </summary>
        public void LeaveOpen(Guid id)
        {
            _leftThisVisit.Add(id);
            _tryAgain.Remove(id);
        }

        public void Read(IEnumerable<RulingProposalViewModel> open, IEnumerable<RenameHistoryEntryViewModel> history)
        {
            // Null lists are treated as empty and null entries are dropped.
            _open = (open ?? Enumerable.Empty<RulingProposalViewModel>()).Where(p => p != null).ToList();
            _history = (history ?? Enumerable.Empty<RenameHistoryEntryViewModel>()).Where(e => e != null).ToList();
            // The notice is shown once: Read consumes it into Status and clears it.
            Status = _notice ?? string.Empty;
            _notice = null;
            SettleAnswered();
        }

        public void ReadFailed()
        {
            // The previous lists are kept. A pending notice wins; otherwise a stale-data warning
            // appears only if something loaded before. _notice is not cleared here, so the next
            // Read shows it again.
            Status = _notice ?? ((_open.Count > 0 || _history.Count > 0)
                ? "Couldn't refresh. You're seeing what loaded last. Check back in a moment."
                : string.Empty);
            SettleAnswered();
        }

        private void SettleAnswered()
        {
            _saving.ExceptWith(_answered);
            _answered.Clear();
        }

        /// <summary>
        /// Returns null while the id is already saving. A retry of the same action reuses the
        /// stored key. For example, if "approve" failed with key K, Begin(id, "approve") returns K,
        /// but Begin(id, "reject") returns a new key.
        /// </summary>
        public string Begin(Guid id, string action)
        {
            if (_saving.Contains(id)) return null;

            var key = _tryAgain.TryGetValue(id, out var failed) && failed.action == action
                ? failed.key
                : NewKey(action);

            _tryAgain.Remove(id);
            _saving.Add(id);
            _notice = null;
            Status = string.Empty;

            return key;
        }

        public void Cancelled(Guid id) => _saving.Remove(id);

        // an empty failure means the answer was saved
        public bool Answered(Guid id, string action, string key, Exception failure, string fromNodeId)
        {
            if (failure == null)
            {
                _answered.Add(id);
                return true;
            }

            // A failure clears the saving flag at once, so the row's choices come back
            // immediately.
            _saving.Remove(id);

            var words = RenameTemporaryWords.ForFailure(failure, fromNodeId);

            if (RenameTemporaryWords.OffersTryAgain(failure))
            {
                _tryAgain[id] = (action, key, words);
                return false;
            }

            // A failure without retry leaves no row entry and surfaces as Status on the next read.
            _notice = words;

            return true;
        }

        /// <summary>
        /// The action of the stored failed attempt, or null when the row has none.
        /// </summary>
        public string PendingAction(Guid id) => _tryAgain.TryGetValue(id, out var failed) ? failed.action : null;

        /// <summary>
        /// The key is "hdrp-", the action, "-" and 32 hex digits from the "N" Guid format.
        /// </summary>
        public static string NewKey(string action) => "hdrp-" + action + "-" + Guid.NewGuid().ToString("N");
    }
}
