/*
 * Keeps a facility's panel of open rename suggestions and decided renames in step with the grid,
 * and sends the person's decisions back to it. On enable it finds its facility, the diagnostics
 * manager and the API client provider, starts a visit on the shared RenamePanelState, draws once,
 * and starts a coroutine that refreshes on a timer. Each refresh pages through open proposals and
 * then rename history, hands both lists to the state, and redraws. Each decision goes through
 * DecideAsync, which gets a key from the state, calls the API and reports the outcome back to the
 * state. Redraw only copies the state onto the marker, the panel, the status line and pooled rows,
 * and taps on those rows come back into the decision handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;
using IF.APM.App.Http.Api.Client;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Shows and decides the facility's pending service renames: the
    /// panel on the facility's info card, plus the glyph on its name
    /// plate.
    /// The words live in <see cref="RenameTemporaryWords"/>.
    /// </summary>
    public class RenameSuggestionPanelControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Items asked for per page. Together with MaxPages this caps each list at 50 × 20 = 1000
        /// items per refresh.
        /// </summary>
        private const int PageSize = 50;

        /// <summary>
        /// Upper bound on pages fetched per list, so a server that keeps returning a next link
        /// cannot keep the loop going; anything past page 20 is not read.
        /// </summary>
        private const int MaxPages = 20;

        /// <summary>
        /// Status filter for the proposals query, so only open proposals come back. It is static so
        /// that every page request reuses one array.
        /// </summary>
        private static readonly string[] OpenOnly = { "open" };

        [Tooltip("One row; used for suggestions and for history lines.")]
        public RenameSuggestionRowControl RowPrefab;

        [Tooltip("Where open suggestions are spawned (a vertical layout group).")]
        public Transform SuggestionsContent;

        [Tooltip("Where decided-rename lines are spawned (a vertical layout group).")]
        public Transform HistoryContent;

        [Tooltip("The history heading; shown only when there is history.")]
        public TMP_Text HistoryHeadingLabel;

        [Tooltip("Shown only while there is something to show. Defaults to this GameObject's first child.")]
        public GameObject PanelRoot;

        [Tooltip("A small glyph on this node's name plate, seen at distance, while a rename waits for a decision.")]
        public GameObject MarkerGlyph;

        [Tooltip("The panel's one status line (a refusal, or a failed refresh).")]
        public TMP_Text StatusLabel;

        /// <summary>
        /// Seconds between timed refreshes. Refresher clamps it again to at least 5, so a smaller
        /// value set from code still waits 5 seconds.
        /// </summary>
        [Min(5f)]
        public float RefreshSeconds = 30f;

        /// <summary>
        /// Smoke-test hooks for the rename smoke flow: normal runs leave
        /// them empty, and the panel then reads the facility it sits on.
        /// When both NodeIdOverride and GridIdOverride (a grid secondary
        /// id) are set, the panel reads that node on that grid instead.
        /// </summary>
        [Header("Smoke test only (rename-smoke): leave empty on a facility")]
        [Tooltip("When set, the panel reads this node instead of the facility it sits on.")]
        public string NodeIdOverride;

        [Tooltip("When set (a grid secondary id), the panel reads this grid instead of the open workspace's.")]
        public string GridIdOverride;

        /// <summary>
        /// The one state object, which is also passed to every row through Bind. The marker, the
        /// status line and which buttons show are all read from it.
        /// </summary>
        private readonly RenamePanelState _state = new RenamePanelState();

        /// <summary>
        /// Pooled suggestion rows. The list grows when needed and never shrinks; rows that are not
        /// needed are only deactivated.
        /// </summary>
        private readonly List<RenameSuggestionRowControl> _suggestionControls =
            new List<RenameSuggestionRowControl>();

        /// <summary>
        /// Pooled history rows, kept apart from the suggestion rows so each list can grow on its
        /// own.
        /// </summary>
        private readonly List<RenameSuggestionRowControl> _historyControls =
            new List<RenameSuggestionRowControl>();

        private GenericFacilityControl _facility;
        private ServiceDiagnosticsManagerControl _manager;
        private ApiClientProviderControl _apiClientProvider;
        /// <summary>
        /// Once resolved from the facility, this is kept for later refreshes. The override path
        /// overwrites it on every refresh.
        /// </summary>
        private string _nodeId;
        private Guid _gridId;
        /// <summary>
        /// The refresh in flight, if any. The timer and RefreshNow start a new refresh only when
        /// this is null or completed, so refreshes never overlap.
        /// </summary>
        private Task _refreshing;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Found among the parents, so the panel can sit anywhere under the facility. If it is
            // null, node resolution fails unless both overrides are set.
            _facility = GetComponentInParent<GenericFacilityControl>();
            _manager = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>();
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(true);

            // Falling back to the first child lets the panel be hidden while this object stays
            // active, which the refresh coroutine needs in order to keep running.
            if (PanelRoot == null && transform.childCount > 0)
            {
                PanelRoot = transform.GetChild(0).gameObject;
            }

            if (HistoryHeadingLabel != null)
            {
                HistoryHeadingLabel.text = RenameTemporaryWords.HistoryHeading;
            }

            // The visit starts and is drawn at once, before the first refresh has answered.
            _state.BeginVisit();
            Redraw();
            // The coroutine ends its loop once the object is disabled, and the next OnEnable
            // starts a fresh one.
            StartCoroutine(Refresher());
        }

        /// <summary>
        /// While the facility is on screen, asks again every
        /// <see cref="RefreshSeconds"/>, since the panel cannot hear about
        /// decisions made by someone else. Steps aside while a refresh is
        /// still in flight.
        /// </summary>
        private IEnumerator Refresher()
        {
            // Allocated once and reused for every wait. The first refresh starts immediately and
            // later ones follow each interval.
            var wait = new WaitForSeconds(Mathf.Max(RefreshSeconds, 5f));
            while (isActiveAndEnabled)
            {
                if (_refreshing == null || _refreshing.IsCompleted)
                {
                    // Observe logs the refresh if it faults, so the coroutine never has to await
                    // it.
                    _refreshing = Observe(RefreshAsync());
                }

                yield return wait;
            }
        }

        private async Task RefreshAsync()
        {
            // Without a client, or without a grid and node it can resolve, there is nothing to
            // ask. This is reported to the state as a failed read and drawn.
            if (_apiClientProvider == null || !ResolveGridAndNode())
            {
                _state.ReadFailed();
                Redraw();
                return;
            }

            try
            {
                var client = _apiClientProvider.GetApmClient();

                var open = new List<RulingProposalViewModel>();
                // A null cursor asks for the first page.
                var cursor = (string)null;
                for (var page = 0; page < MaxPages; page++)
                {
                    var result = await client.GetGridRulingProposalsAsync(
                        _gridId, _nodeId, "rename", null, OpenOnly,
                        null, null, null, cursor,
                        PageSize,
                        CancellationToken);
                    // A null page or a null Items list adds nothing, and a missing next link then
                    // ends the loop.
                    if (result?.Items != null)
                    {
                        open.AddRange(result.Items);
                    }

                    // The next cursor is taken from the page's next link. For example, a link
                    // ending in ?cursor=abc%3D gives abc= and the loop asks again, while no link
                    // ends the loop.
                    if ((cursor = CursorOf(result?.NextLink)) == null)
                    {
                        break;
                    }
                }

                var history = new List<RenameHistoryEntryViewModel>();
                // Reset so the history listing starts at its own first page. The proposals loop
                // can end with a cursor still set when it stops at MaxPages.
                cursor = null;
                for (var page = 0; page < MaxPages; page++)
                {
                    var result = await client.GetGridRenameHistoryAsync(
                        _gridId, _nodeId, cursor,
                        PageSize,
                        CancellationToken);
                    if (result?.Items != null)
                    {
                        history.AddRange(result.Items);
                    }

                    if ((cursor = CursorOf(result?.NextLink)) == null)
                    {
                        break;
                    }
                }

                // Both lists reach the state together and only after both listings finish. Any
                // failure part way through goes to ReadFailed instead, so nothing partial reaches
                // the state.
                _state.Read(open, history);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation is not caught here: it escapes the method without the redraw below.
                // A cancelled task is not faulted, so Observe does not log it.
                _state.ReadFailed();
            }

            Redraw();
        }

        /// <summary>
        /// Asks again now, unless a refresh is in flight.
        /// </summary>
        public void RefreshNow()
        {
            // Same guard as the timer: a call made during a refresh is dropped, not queued.
            if (isActiveAndEnabled && (_refreshing == null || _refreshing.IsCompleted))
            {
                _refreshing = Observe(RefreshAsync());
            }
        }

        /// <summary>
        /// Works out which grid the facility's service sits on and which
        /// node it is, from settings the app already has. False when the
        /// panel cannot ask at all (no settings, no facility, or this
        /// service does not carry a node id).
        /// </summary>
        private bool ResolveGridAndNode()
        {
            // The overrides win only when both are usable, meaning a non-blank node id and a grid
            // id that parses as a Guid. Otherwise the normal path runs.
            if (!string.IsNullOrWhiteSpace(NodeIdOverride) &&
                Guid.TryParse(GridIdOverride, out var overrideGrid))
            {
                _gridId = overrideGrid;
                _nodeId = NodeIdOverride.Trim();
                return true;
            }

            var affinity = _apiClientProvider.ResourceAffinityProvider;
            // The grid comes from the provider's resource affinity, and only when the affinity
            // reports itself configured.
            var grid = affinity != null && affinity.IsConfigured
                ? affinity.Value?.GridSecondaryId
                : null;
            // A missing or empty grid id means the panel cannot ask.
            if (grid is null || grid == Guid.Empty)
            {
                return false;
            }

            _gridId = grid.Value;
            // The node key is looked up once from the diagnostics manager and cached. A null
            // answer is looked up again on the next refresh.
            if (_nodeId == null && _facility != null && _manager != null)
            {
                _nodeId = _manager.GetFacilityKey(_facility.gameObject);
            }

            return _nodeId != null;
        }

        private void OnYes(RenameSuggestionRowControl row)
        {
            // The row's id and from-node id go to DecideAsync, which passes the from-node id on to
            // the state's Answered together with the outcome.
            Observe(DecideAsync(RenamePanelState.IdOf(row.Suggestion), "confirm",
                row.Suggestion?.FromNodeId,
                (client, key) => client.ConfirmRenameAsync(
                    _gridId, RenamePanelState.IdOf(row.Suggestion), key,
                    CancellationToken)));
        }

        private void OnNo(RenameSuggestionRowControl row)
        {
            Observe(DecideAsync(RenamePanelState.IdOf(row.Suggestion), "reject",
                row.Suggestion?.FromNodeId,
                (client, key) => client.RejectRenameAsync(
                    _gridId, RenamePanelState.IdOf(row.Suggestion), key,
                    null, CancellationToken)));
        }

        /// <summary>
        /// Takes a confirmed rename back, on its history line.
        /// </summary>
        private void OnSeparate(RenameSuggestionRowControl row)
        {
            Observe(DecideAsync(RenamePanelState.IdOf(row.Entry), "undo",
                row.Entry?.FromNodeId,
                (client, key) => client.UndoRenameAsync(
                    _gridId, RenamePanelState.IdOf(row.Entry), key,
                    null, CancellationToken)));
        }

        /// <summary>
        /// Leaves a suggestion open, for anyone to decide later.
        /// </summary>
        private void OnNotSure(RenameSuggestionRowControl row)
        {
            // Only the local state changes here; nothing is sent to the grid.
            _state.LeaveOpen(RenamePanelState.IdOf(row.Suggestion));
            Redraw();
        }

        /// <summary>
        /// Runs the row's pending action again after a failure.
        /// </summary>
        private void OnTryAgain(RenameSuggestionRowControl row)
        {
            // After Bind a row carries either a suggestion or a history entry, never both, so the
            // id comes from whichever one is set.
            var id = row.Suggestion != null
                ? RenamePanelState.IdOf(row.Suggestion)
                : RenamePanelState.IdOf(row.Entry);
            // A retry goes through the same handler as the first attempt, and so through Begin
            // again. An unknown or missing action does nothing.
            switch (_state.PendingAction(id))
            {
                case "confirm":
                    OnYes(row);
                    break;
                case "reject":
                    OnNo(row);
                    break;
                case "undo":
                    OnSeparate(row);
                    break;
            }
        }

        private async Task DecideAsync(
            Guid id, string action, string fromNodeId,
            Func<IAPMClient, string, Task<RulingViewModel>> call)
        {
            // With no client, or an empty id such as on a row with no item, nothing is sent and
            // nothing is redrawn.
            if (_apiClientProvider == null || id == Guid.Empty)
            {
                return;
            }

            // Begin hands out the key for this attempt, or null when the state will not start one,
            // in which case nothing is sent. The key goes to the API call and back to Answered.
            var key = _state.Begin(id, action);
            if (key == null)
            {
                return;
            }

            // Drawn before awaiting, so the row shows the started decision at once.
            Redraw();
            Exception failure = null;
            try
            {
                await call(_apiClientProvider.GetApmClient(), key);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported to the state and drawn, then rethrown so the task ends
                // as cancelled and Answered is not reached.
                _state.Cancelled(id);
                Redraw();
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is kept and passed to Answered rather than rethrown. It is
                // logged only when its problem detail has a title.
                failure = ex;
                var detail = RenameTemporaryWords.ProblemTitle(ex);
                if (detail != null)
                {
                    Debug.LogWarning(
                        "Rename panel: " + action +
                        " refused: " + detail);
                }
            }

            // When Answered returns true, the lists are read again from the grid, which also
            // redraws. Otherwise only the local state is drawn.
            if (_state.Answered(id, action, key, failure,
                fromNodeId))
            {
                await RefreshAsync();
            }
            else
            {
                Redraw();
            }
        }

        /// <summary>
        /// Copies the state onto the marker, the panel, the status line
        /// and the rows. Rows are reused where the page allows.
        /// </summary>
        private void Redraw()
        {
            // Unity's equality makes this true once the component is destroyed, so an await that
            // finishes after teardown does not touch destroyed objects.
            if (this == null)
            {
                return;
            }

            if (MarkerGlyph != null)
            {
                MarkerGlyph.SetActive(_state.ShowMarker);
            }

            if (PanelRoot != null)
            {
                PanelRoot.SetActive(_state.ShowPanel);
            }

            if (StatusLabel != null)
            {
                StatusLabel.text = _state.Status;
                StatusLabel.gameObject.SetActive(!string.IsNullOrEmpty(_state.Status));
            }

            if (HistoryHeadingLabel != null)
            {
                HistoryHeadingLabel.gameObject.SetActive(_state.ShowHistoryHeading);
            }

            // Rows bind against the shared state, so each row can ask it for its own status line
            // and buttons.
            Draw(_suggestionControls, SuggestionsContent, _state.Suggestions.Count,
                (control, i) => control.Bind(_state.Suggestions[i], _state));
            Draw(_historyControls, HistoryContent, _state.History.Count,
                (control, i) => control.Bind(_state.History[i], _state));
        }

        private void Draw(List<RenameSuggestionRowControl> controls, Transform content,
            int count, Action<RenameSuggestionRowControl, int> bind)
        {
            // Without a prefab or a container, no rows are made or updated.
            if (RowPrefab == null || content == null)
            {
                return;
            }

            // Row events are wired once, when the row is created. Rows are only deactivated here,
            // never destroyed, so the handlers stay attached for the life of the pool.
            while (controls.Count < count)
            {
                var control = Instantiate(RowPrefab, content);
                control.YesTapped += OnYes;
                control.NoTapped += OnNo;
                control.NotSureTapped += OnNotSure;
                control.SeparateTapped += OnSeparate;
                control.TryAgainTapped += OnTryAgain;
                controls.Add(control);
            }

            // Rows past count are hidden, not destroyed, and only the visible rows are bound
            // again. For example, with 5 rows and a count of 3, rows 0 to 2 are bound and rows 3
            // and 4 are hidden.
            for (var i = 0; i < controls.Count; i++)
            {
                var wanted = i < count;
                controls[i].gameObject.SetActive(wanted);
                if (wanted)
                {
                    bind(controls[i], i);
                }
            }
        }

        /// <summary>
        /// The paging cursor out of a page result's next link.
        /// </summary>
        /// <remarks>
        /// The link the grid returns is the full route with a cursor
        /// query parameter; null when there is no link, or none there.
        /// The cursor is taken exactly as it came, only unescaped.
        /// </remarks>
        public static string CursorOf(string nextLink)
        {
            // No link, or a link with no query, yields no cursor.
            var query = string.IsNullOrEmpty(nextLink) ? -1 : nextLink.IndexOf('?');
            if (query < 0)
            {
                return null;
            }

            // Each name=value pair is checked, and the name must be exactly cursor,
            // case-sensitive. A pair that starts with = is skipped, because the equals sign must
            // sit past index 0.
            foreach (var pair in nextLink.Substring(query + 1).Split('&'))
            {
                var equals = pair.IndexOf('=');
                if (equals > 0 && string.Equals(pair.Substring(0, equals), "cursor",
                        StringComparison.Ordinal))
                {
                    var cursor = Uri.UnescapeDataString(pair.Substring(equals + 1));
                    // An empty cursor value counts as no cursor, which ends the paging loop. For
                    // example, ?a=1&cursor= gives null.
                    return cursor.Length == 0 ? null : cursor;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps a fire-and-forget task's exception from going unnoticed.
        /// </summary>
        private static Task Observe(Task task)
        {
            // The continuation runs only when the task faults, and it logs the base exception's
            // message. The original task is returned, so callers can still track it.
            task?.ContinueWith(
                t => Debug.LogWarning("Rename panel: " +
                    t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }
    }
}
