/*
 * Shows a modal list of grids, grouped by environment name, from which the user picks one to
 * enter. Enabling the dialog hooks the button, search and resource-affinity events, then calls
 * Invalidate, which clears the cards and starts the DataRefresher coroutine. That coroutine
 * fetches environments and user-scoped grids in parallel, then each environment's grids, merges
 * them into _allGrids and builds cards through PopulateCardList. Typing a search rebuilds cards
 * from that cache without refetching. Entering a grid stores its environment and grid ids in the
 * resource-affinity provider, closes the dialog and queues the Grid scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.SceneManager.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace Shared.Scripts
{
    public class GridSelectModalControl : ModalDialogControl
    {
        public ScrollRect GridListScrollRect;
        public Transform GridListContent;
        public InputField SearchInput;
        public Button EnterGridButton;
        public Text NoDataLabel;
        public GameObject GridCardPrefab;
        public GameObject EnvironmentHeaderPrefab;

        /// <summary>
        /// The latest affinity configuration, taken from the provider's events or read from its
        /// Value when still null; Invalidate checks it to decide whether to force the dialog open.
        /// </summary>
        private ResourceAffinityConfiguration _config;
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();
        private ApiClientProviderControl _apiClientProvider;
        /// <summary>
        /// The highlighted card; ClearCardList resets it to null, so OnEnterGrid does nothing until
        /// a card is selected again.
        /// </summary>
        private GridCardControl _selectedCard;
        /// <summary>
        /// Every header and card created by PopulateCardList is tracked here so ClearCardList can
        /// unhook card events and destroy them.
        /// </summary>
        private readonly List<GameObject> _instantiatedItems = new List<GameObject>();
        /// <summary>
        /// Merged result of the last refresh; search filtering reads this cache instead of
        /// refetching.
        /// </summary>
        private GridRowViewModel[] _allGrids;

        protected override void Awake()
        {
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
            base.Awake();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Without a token manager the dialog stays enabled but registers no listeners and
            // loads no data.
            if (_apiClientProvider.TokenManagerControl == null)
            {
                Debug.Log("No token manager");
                return;
            }

            if (EnterGridButton != null)
            {
                EnterGridButton.onClick.AddListener(OnEnterGrid);
            }

            if (SearchInput != null)
            {
                SearchInput.onValueChanged.AddListener(OnSearchChanged);
            }

            _apiClientProvider.ResourceAffinityProvider.OnLoaded.AddListener(OnResourceAffinityLoaded);
            _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.AddListener(OnResourceAffinityChanged);

            // Runs after the subscriptions so loading starts as soon as the dialog is enabled.
            Invalidate();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (EnterGridButton != null)
            {
                EnterGridButton.onClick.RemoveListener(OnEnterGrid);
            }

            if (SearchInput != null)
            {
                SearchInput.onValueChanged.RemoveListener(OnSearchChanged);
            }

            if (_apiClientProvider != null)
            {
                _apiClientProvider.ResourceAffinityProvider.OnLoaded.RemoveListener(OnResourceAffinityLoaded);
                _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.RemoveListener(OnResourceAffinityChanged);
            }
        }

        private void OnEnterGrid()
        {
            // Ignored while no card is selected or while DataRefresher has the dialog marked as
            // loading.
            if (_selectedCard == null || IsLoading)
            {
                return;
            }

            // Missing ids become Guid.Empty so the single check below rejects both null and empty
            // ids.
            var envId = _selectedCard.EnvironmentSecondaryId ?? Guid.Empty;
            var gridId = _selectedCard.GridSecondaryId ?? Guid.Empty;

            if (envId == Guid.Empty || gridId == Guid.Empty)
            {
                return;
            }

            // If previously configured, only update if the environment or grid changed
            if (_apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                if (_apiClientProvider.ResourceAffinityProvider.Value.EnvironmentSecondaryId != envId
                    || _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId != gridId)
                {
                    _apiClientProvider.ResourceAffinityProvider.SetAllIds(envId, gridId);
                }
            }
            else
            {
                _apiClientProvider.ResourceAffinityProvider.SetAllIds(envId, gridId);
            }

            // The dialog closes before the Grid scene is queued.
            IsOpen = false;
            this.GetSingleInstanceComponent<BasicSceneManagerControl>().QueueScene("Scenes/Grid");
        }

        protected IEnumerator DataRefresher()
        {
            // When offline this only waits one frame, then continues to the cloud-details check.
            if (!_apiClientProvider.IsOnline())
            {
                yield return null;
            }

            if (_apiClientProvider.TokenManagerControl?.CloudDetails == null)
            {
                Debug.LogWarning("Grid list not available — no cloud provider selected. Sign in to load environments.");
                yield break;
            }

            // One 90-second token covers every fetch in this refresh; requests still pending after
            // that are cancelled, and the source is disposed when the using block ends.
            const int refreshTimeoutSeconds = 90;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(refreshTimeoutSeconds)))
            {
                var cancellationToken = cts.Token;

                // While loading, the enter button is disabled and OnEnterGrid returns early.
                GetComponent<ModalDialogControl>().IsLoading = true;
                if (EnterGridButton != null)
                {
                    EnterGridButton.interactable = false;
                }

                ICollection<EnvironmentRowViewModel> environments = null;
                ICollection<GridRowViewModel> publicGrids = null;

                // Waits for both fetches; the callback copies the tuple into the locals, and if it
                // does not run they stay null and are treated as no data below.
                yield return this.RunAsyncInCoroutine<(ICollection<EnvironmentRowViewModel> environments, ICollection<GridRowViewModel> grids)>(
                    FetchEnvironmentsAndPublicGridsAsync(cancellationToken),
                    result =>
                    {
                        environments = result.environments;
                        publicGrids = result.grids;
                    });

                var envArray = environments?.ToArray() ?? Array.Empty<EnvironmentRowViewModel>();
                var publicGridArray = publicGrids?.ToArray() ?? Array.Empty<GridRowViewModel>();

                var allGrids = new List<GridRowViewModel>();

                if (envArray.Length > 0)
                {
                    // Environments whose SecondaryId is null or Guid.Empty are skipped, so no grid
                    // request is made for them.
                    var envIds = envArray
                        .Where(e => e.SecondaryId is not null and not Guid.Empty)
                        .Select(e => e.SecondaryId!.Value)
                        .ToArray();

                    GridListViewModel[] envGridResults = null;
                    // One grid request per environment id, run in parallel; with no ids the result
                    // is an empty array.
                    yield return this.RunAsyncInCoroutine<GridListViewModel[]>(
                        FetchAllEnvironmentGridsAsync(envIds, cancellationToken),
                        result =>
                        {
                            envGridResults = result;
                        });

                    // Null result arrays, null lists and null Items are skipped rather than
                    // failing.
                    if (envGridResults != null)
                    {
                        foreach (var gridList in envGridResults)
                        {
                            if (gridList?.Items != null)
                            {
                                allGrids.AddRange(gridList.Items);
                            }
                        }
                    }
                }

                // Deduplicate public grids that may already be in environment grid list
                var seenIds = new HashSet<Guid?>(allGrids.Select(g => g.SecondaryId));
                // Environment grids are added first, so a grid present in both lists keeps its
                // environment copy; e.g. ids A, B from environments plus public A, C gives A, B,
                // C. A public grid with a null SecondaryId is dropped when any environment grid
                // also has a null id.
                foreach (var pg in publicGridArray)
                {
                    if (!seenIds.Contains(pg.SecondaryId))
                    {
                        allGrids.Add(pg);
                    }
                }

                // Cached before building cards so later searches filter this same set.
                _allGrids = allGrids.ToArray();
                PopulateCardList();

                GetComponent<ModalDialogControl>().IsLoading = false;
                if (EnterGridButton != null)
                {
                    EnterGridButton.interactable = true;
                }
            }

            yield return _waitEndOfFrame;
        }

        private async Task<(ICollection<EnvironmentRowViewModel> environments, ICollection<GridRowViewModel> grids)>
            FetchEnvironmentsAndPublicGridsAsync(CancellationToken cancellationToken)
        {
            var envTask = GetEnvironmentsAsync(cancellationToken);
            var publicTask = GetPublicGridsAsync(cancellationToken);

            // Both requests run concurrently; WhenAll throws if either fails, and reading Result
            // afterwards does not block because both have completed.
            await Task.WhenAll(envTask, publicTask);

            // Either Items collection may be null; DataRefresher turns null into an empty array.
            return (envTask.Result.Items, publicTask.Result.Items);
        }

        private async Task<GridListViewModel[]> FetchAllEnvironmentGridsAsync(
            Guid[] environmentIds, CancellationToken cancellationToken)
        {
            return await Task.WhenAll(
                environmentIds.Select(id => GetEnvironmentGridsAsync(id, cancellationToken)).ToArray());
        }

        /// <summary>
        /// Rebuilds all headers and cards from _allGrids; a null or empty filter shows every grid.
        /// </summary>
        protected void PopulateCardList(string filter = null)
        {
            ClearCardList();

            // With no cached grids the empty label replaces the scroll list.
            if (_allGrids == null || _allGrids.Length == 0)
            {
                if (NoDataLabel != null)
                {
                    NoDataLabel.gameObject.SetActive(true);
                }

                if (GridListScrollRect != null)
                {
                    GridListScrollRect.gameObject.SetActive(false);
                }

                return;
            }

            if (NoDataLabel != null)
            {
                NoDataLabel.gameObject.SetActive(false);
            }

            if (GridListScrollRect != null)
            {
                GridListScrollRect.gameObject.SetActive(true);
            }

            // The currently configured grid, if any, is marked selected in the rebuilt list.
            Guid? selectedGridId = _apiClientProvider.ResourceAffinityProvider.IsConfigured
                ? _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId
                : null;

            // Grids without an environment name fall under "Unknown"; groups are ordered by that
            // key.
            var grouped = _allGrids
                .GroupBy(g => g.EnvironmentName ?? "Unknown")
                .OrderBy(g => g.Key);

            var hasFilter = !string.IsNullOrEmpty(filter);
            GridCardControl firstSelectedCard = null;
            foreach (var group in grouped)
            {
                var grids = group.ToArray();
                // Case-insensitive substring match on grid name or environment name; e.g. filter
                // "prod" matches environment "Production", so every grid in that group stays.
                var filteredGrids = hasFilter
                    ? grids.Where(g => (g.Name != null && g.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                       (g.EnvironmentName != null && g.EnvironmentName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray()
                    : grids;

                // Groups with no matching grids get no header.
                if (filteredGrids.Length == 0)
                {
                    continue;
                }

                if (EnvironmentHeaderPrefab != null && GridListContent != null)
                {
                    var headerGo = Instantiate(EnvironmentHeaderPrefab, GridListContent);
                    _instantiatedItems.Add(headerGo);
                    var headerControl = headerGo.GetComponent<EnvironmentHeaderControl>();
                    if (headerControl != null)
                    {
                        headerControl.Configure(group.Key);
                    }
                }

                foreach (var grid in filteredGrids)
                {
                    if (GridCardPrefab == null || GridListContent == null)
                    {
                        continue;
                    }

                    var cardGo = Instantiate(GridCardPrefab, GridListContent);
                    _instantiatedItems.Add(cardGo);

                    var card = cardGo.GetComponent<GridCardControl>();
                    // The object is already tracked, so ClearCardList still destroys it.
                    if (card == null)
                    {
                        continue;
                    }

                    var isSelected = selectedGridId.HasValue
                                     && grid.SecondaryId == selectedGridId.Value;

                    card.Configure(grid, isSelected);
                    card.Selected += OnGridCardSelected;
                    card.DoubleClicked += OnGridCardDoubleClicked;

                    // If several cards match the configured grid, only the first one becomes the
                    // selection.
                    if (isSelected && firstSelectedCard == null)
                    {
                        firstSelectedCard = card;
                    }
                }
            }

            if (firstSelectedCard != null)
            {
                // Goes through the handler so _selectedCard, cleared by ClearCardList, is set
                // again and the highlight is applied.
                OnGridCardSelected(firstSelectedCard);
            }
        }

        private void ClearCardList()
        {
            foreach (var item in _instantiatedItems)
            {
                // Handlers are detached before destroying so the card events no longer call into
                // this dialog.
                var card = item.GetComponent<GridCardControl>();
                if (card != null)
                {
                    card.Selected -= OnGridCardSelected;
                    card.DoubleClicked -= OnGridCardDoubleClicked;
                }

                Destroy(item);
            }

            _instantiatedItems.Clear();
            _selectedCard = null;
        }

        private void OnGridCardSelected(GridCardControl card)
        {
            // Clears the previous highlight so only one card is selected at a time.
            if (_selectedCard != null)
            {
                _selectedCard.SetSelected(false);
            }

            _selectedCard = card;
            _selectedCard.SetSelected(true);
        }

        private void OnGridCardDoubleClicked(GridCardControl card)
        {
            // Selects the card, then enters at once, subject to every check in OnEnterGrid.
            OnGridCardSelected(card);
            OnEnterGrid();
        }

        protected void OnSearchChanged(string query)
        {
            // Each change rebuilds the whole list, which drops the current selection and reselects
            // only the configured grid.
            PopulateCardList(query);
        }

        private async Task<GridListViewModel> GetEnvironmentGridsAsync(Guid environmentSecondaryId, CancellationToken cancellationToken)
        {
            return await _apiClientProvider.GetGeneralClient().GetEnvironmentGridsAsync(environmentSecondaryId, null, cancellationToken);
        }

        public Task<EnvironmentListViewModel> GetEnvironmentsAsync(CancellationToken cancellationToken)
        {
            return _apiClientProvider.GetGeneralClient().GetEnvironmentsAsync(null, cancellationToken);
        }

        public Task<GridListViewModel> GetPublicGridsAsync(CancellationToken cancellationToken)
        {
            // Requests grids with user scope; DataRefresher adds these after environment grids,
            // skipping duplicates.
            return _apiClientProvider.GetGeneralClient().GetGridsAsync(null, Scope.User, cancellationToken);
        }

        public override void Refresh()
        {
            // Refreshing refetches everything through Invalidate rather than only redrawing.
            Invalidate();
        }

        public void OpenEnvironmentAdmin()
        {
            // Builds the admin page address from the AppUrl of the current cloud details.
            Application.OpenURL($"{_apiClientProvider.TokenManagerControl.CloudDetails.AppUrl}/admin/environments");
        }

        public void OpenGridAdmin()
        {
            Application.OpenURL($"{_apiClientProvider.TokenManagerControl.CloudDetails.AppUrl}/admin/grids");
        }

        private void OnResourceAffinityChanged(ResourceAffinityConfiguration config)
        {
            _config = config;
            Invalidate();
        }

        private void OnResourceAffinityLoaded(ResourceAffinityConfiguration config)
        {
            _config = config;
            Invalidate();
        }

        private void Invalidate()
        {
            // Does nothing while EnabledEx is false; OnEnable calls this again once enabled.
            if (!EnabledEx)
            {
                return;
            }

            if (_config == null)
            {
                _config = _apiClientProvider.ResourceAffinityProvider.Value;
            }

            if (_config == null)
            {
                return;
            }

            // A closed dialog forces itself open only when the configuration lacks an environment
            // or grid id; e.g. an environment id with a null grid id opens it.
            if (!IsOpen)
            {
                if (!_config.EnvironmentSecondaryId.HasValue || !_config.GridSecondaryId.HasValue)
                {
                    IsOpen = true;
                }
            }

            // Old cards are cleared before the refetch so stale entries are not shown while
            // loading.
            ClearCardList();
            StartCoroutine(DataRefresher());
        }
    }
}
