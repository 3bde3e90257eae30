/*
 * Shows a modal listing grids fetched from the API, grouped under environment headers and filtered
 * by a search box, and lets the user pick one. Picking a grid stores it as the resource affinity
 * and queues the grid scene. OnEnable wires the button, search and affinity-provider listeners,
 * and Invalidate clears the cards and starts the DataRefresher coroutine. DataRefresher awaits the
 * picker list, caches it in _allGrids and calls PopulateCardList, which rebuilds headers and cards
 * and reselects the card that matches the stored grid. The current choice lives in _selectedCard;
 * ClearCardList resets it on every rebuild, and OnEnterGrid reads it.
 */
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.SceneManager.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Console.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.Growl.Scripts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using TMPro;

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

        protected override void Awake()
        {
            // Resolved before base.Awake so it is already assigned when base startup runs;
            // OnEnable, OnEnterGrid, PopulateCardList and Invalidate dereference it without a null
            // check.
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(true, true);
            base.Awake();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            DcScrollbarStyle.Apply(GridListScrollRect);

            // Without a token manager, no listeners are registered and no refresh starts; the
            // removals in OnDisable then find nothing to remove.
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

            // The configuration provider is optional and may be null; NextScreenFor is called here
            // with replay: true, while OnAccessDenied calls it with replay: false.
            _enterProvider = this.GetSingleInstanceComponent<DesktopConfigurationProviderControl>(false, false);
            if (_enterProvider != null)
            {
                _enterProvider.OnAccessDenied.AddListener(OnAccessDenied);

                if (EnterRefusal.NextScreenFor(_enterProvider.Refusal, replay: true) ==
                    EnterRefusalNextScreen.GridPicker)
                {
                    IsOpen = true;
                }
            }

            // Does nothing unless EnabledEx holds; otherwise it may open the modal and always
            // restarts the data load.
            Invalidate();
        }

        /// <summary>
        /// Shows the refusal sentence as a growl warning, then asks EnterRefusal for the next
        /// screen, using None when there is no provider. None stops here. SignIn while still signed
        /// in logs out instead of opening the modal. Any other result, including SignIn when
        /// already signed out, opens this modal.
        /// </summary>
        private void OnAccessDenied(string sentence)
        {
            this.GetSingleInstanceComponent<GrowlManagerControl>(false, false)?.AddWarning(sentence);

            EnterRefusalNextScreen next = EnterRefusal.NextScreenFor(
                _enterProvider != null ? _enterProvider.Refusal : EnterRefusalKind.None,
                replay: false);

            if (next == EnterRefusalNextScreen.None)
            {
                return;
            }

            if (next == EnterRefusalNextScreen.SignIn &&
                _apiClientProvider?.TokenManagerControl != null &&
                !_apiClientProvider.TokenManagerControl.SignedOut)
            {
                _apiClientProvider.TokenManagerControl.LogOut();
                return;
            }

            IsOpen = true;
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

            if (_enterProvider != null)
            {
                _enterProvider.OnAccessDenied.RemoveListener(OnAccessDenied);
                // Cleared so the next OnEnable looks the provider up again and subscribes afresh.
                _enterProvider = null;
            }

            if (_apiClientProvider != null)
            {
                _apiClientProvider.ResourceAffinityProvider.OnLoaded.RemoveListener(OnResourceAffinityLoaded);

                _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.RemoveListener(OnResourceAffinityChanged);
            }
        }

        /// <summary>
        /// Ignored with no selection or while the list is loading, so a double-click during a load
        /// does nothing.
        /// </summary>
        private void OnEnterGrid()
        {
            if (_selectedCard == null || IsLoading)
            {
                return;
            }

            var globalEnvSecondaryId = _selectedCard.EnvironmentSecondaryId ?? Guid.Empty;
            var gridSecondaryId = _selectedCard.GridSecondaryId ?? Guid.Empty;

            // A missing id is coalesced to Guid.Empty above and aborts the entry, so no scene is
            // queued.
            if (globalEnvSecondaryId == Guid.Empty || gridSecondaryId == Guid.Empty)
            {
                return;
            }

            var description = _selectedCard.Description;
            var showBanner = _selectedCard.ShowBanner;

            // Stays true when no affinity is configured, so a first choice is always written.
            // Otherwise any of the four fields differing triggers SetAllIds; for example, the same
            // environment and grid with a changed description still rewrites the affinity.
            bool affinityChanged = true;
            if (_apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                var existing = _apiClientProvider.ResourceAffinityProvider.Value;
                affinityChanged =
                    existing.EnvironmentSecondaryId != globalEnvSecondaryId ||
                    existing.GridSecondaryId != gridSecondaryId ||
                    existing.GridDescription != description ||
                    existing.GridShowBanner != showBanner;
            }

            if (affinityChanged)
            {
                _apiClientProvider.ResourceAffinityProvider.SetAllIds(globalEnvSecondaryId, gridSecondaryId, description, showBanner);
            }

            // The scene is queued whether or not the affinity changed.
            this.GetSingleInstanceComponent<BasicSceneManagerControl>(true, true).QueueScene("Scenes/Grid", false);
        }

        protected IEnumerator DataRefresher()
        {
            // When offline this only waits one frame and then continues.
            if (!_apiClientProvider.IsOnline())
            {
                yield return null;
            }

            TokenManagerControl tokenManager = _apiClientProvider.TokenManagerControl;
            if (tokenManager?.CloudDetails == null)
            {
                // No cloud URL — base URL would fall back to the contract default,
                // which doesn't exist for any real user on production.
                Debug.LogWarning("Grid list not available — no cloud provider selected. Sign in to load environments.");
                yield break;
            }

            System.Threading.CancellationToken cancellationToken;
            System.Threading.CancellationTokenSource source;
            // The request is cancelled after 90 seconds; the source is disposed in the finally
            // block once the await returns.
            cancellationToken = (source = new CancellationTokenSource(TimeSpan.FromSeconds(90))).Token;
            var modalDialog = GetComponent<ModalDialogControl>();
            // While loading, OnEnterGrid ignores input, and the Enter button stays disabled until
            // the list is populated.
            modalDialog.IsLoading = true;

            if (EnterGridButton != null)
            {
                EnterGridButton.interactable = false;
            }

            try
            {
                GridPickerListViewModel? picker = null;
                yield return this.RunAsyncInCoroutine(GetGridPickerAsync(cancellationToken), result => picker = result, null);

                // A null response or null Items becomes an empty array, which PopulateCardList
                // shows as the no-data label.
                _allGrids = picker?.Items?.ToArray() ?? Array.Empty<GridPickerItemViewModel>();
                PopulateCardList();

                modalDialog.IsLoading = false;

                if (EnterGridButton != null)
                {
                    EnterGridButton.interactable = true;
                }
            }
            finally
            {
                source.Dispose();
            }

            yield return _waitEndOfFrame;
        }

        /// <summary>
        /// Rebuilds the whole list from the cached _allGrids and issues no request. With no grids,
        /// the scroll view is hidden and the no-data label shown.
        /// </summary>
        protected void PopulateCardList(string filter = null)
        {
            ClearCardList();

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

            // Preselection follows the stored affinity grid, not the card the user last clicked,
            // so a search keystroke drops an unsaved click.
            Guid? selectedGridId = _apiClientProvider.ResourceAffinityProvider.IsConfigured ? _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId : null;

            // GroupBy keeps groups in the order their first grid appears in the response.
            var grouped = _allGrids.GroupBy(g => g.EnvironmentSecondaryId);
            var hasFilter = !string.IsNullOrEmpty(filter);

            GridCardControl? firstSelectedCard = null;

            foreach (var group in grouped)
            {
                var envGrids = group.ToArray();
                // Case-insensitive substring match on the grid name or environment name; with
                // filter "prod", a grid "Prod-1" in environment "Test" is kept under the "Test"
                // header.
                var filtered = hasFilter
                    ? envGrids.Where(g => (g.Name != null && g.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                        || (g.EnvironmentName != null && g.EnvironmentName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray()
                    : envGrids;

                // An environment with no matching grid gets no header.
                if (filtered.Length == 0)
                {
                    continue;
                }

                // Add environment header
                if (EnvironmentHeaderPrefab != null && GridListContent != null)
                {
                    var headerObj = Instantiate(EnvironmentHeaderPrefab, GridListContent);
                    _instantiatedItems.Add(headerObj);
                    var headerControl = headerObj.GetComponent<EnvironmentHeaderControl>();

                    if (headerControl != null)
                    {
                        // The header label comes from the first grid of the unfiltered group,
                        // falling back to "Unknown".
                        headerControl.Configure(envGrids[0].EnvironmentName ?? "Unknown");
                    }
                }

                // Add grid cards
                foreach (var grid in filtered)
                {
                    if (GridCardPrefab == null || GridListContent == null)
                    {
                        continue;
                    }

                    var cardObj = Instantiate(GridCardPrefab, GridListContent);
                    _instantiatedItems.Add(cardObj);
                    var card = cardObj.GetComponent<GridCardControl>();

                    if (card == null)
                    {
                        continue;
                    }

                    var isSelected = selectedGridId.HasValue && grid.SecondaryId == selectedGridId.Value;

                    card.Configure(grid, isSelected);
                    card.Selected += OnGridCardSelected;
                    card.DoubleClicked += OnGridCardDoubleClicked;

                    // If several cards share the stored grid id, only the first is selected.
                    if (isSelected && firstSelectedCard == null)
                    {
                        firstSelectedCard = card;
                    }
                }
            }

            // With no match, _selectedCard stays null from ClearCardList and entering is blocked
            // until a card is clicked.
            if (firstSelectedCard != null)
            {
                OnGridCardSelected(firstSelectedCard);
            }
        }

        /// <summary>
        /// Unsubscribes each card's events before destroying it, so a card cannot call back into
        /// this modal after removal. Then it clears the selection.
        /// </summary>
        private void ClearCardList()
        {
            foreach (var item in _instantiatedItems)
            {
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

        /// <summary>
        /// Deselects the previous card first, so at most one card shows as selected.
        /// </summary>
        private void OnGridCardSelected(GridCardControl card)
        {
            if (_selectedCard != null)
            {
                _selectedCard.SetSelected(false);
            }

            _selectedCard = card;
            _selectedCard.SetSelected(true);
        }

        /// <summary>
        /// Goes through the same guards as the Enter button, so missing ids or a load in progress
        /// still block entry.
        /// </summary>
        private void OnGridCardDoubleClicked(GridCardControl card)
        {
            OnGridCardSelected(card);
            OnEnterGrid();
        }

        /// <summary>
        /// Each keystroke rebuilds from the cached list.
        /// </summary>
        protected void OnSearchChanged(string query)
        {
            PopulateCardList(query);
        }

        /// <summary>
        /// One shared instance is reused by every DataRefresher run instead of allocating one per
        /// run.
        /// </summary>
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();

        public Task<GridPickerListViewModel> GetGridPickerAsync(CancellationToken cancellationToken)
        {
            return _apiClientProvider.GetGeneralClient().GetGridPickerAsync(cancellationToken: cancellationToken);
        }

        /// <summary>
        /// External refreshes take the same path as enabling and affinity events.
        /// </summary>
        public override void Refresh()
        {
            Invalidate();
        }

        /// <summary>
        /// Opens the environment admin page of the current cloud.
        /// </summary>
        public void OpenEnvironmentAdmin()
        {
            Application.OpenURL(_apiClientProvider.TokenManagerControl.CloudDetails.AppUrl + "/admin/environments");
        }

        /// <summary>
        /// Opens the grid admin page of the current cloud.
        /// </summary>
        public void OpenGridAdmin()
        {
            Application.OpenURL(_apiClientProvider.TokenManagerControl.CloudDetails.AppUrl + "/admin/grids");
        }

        private readonly List<GameObject> _instantiatedItems = new List<GameObject>();

        /// <summary>
        /// Holds the last configuration received from the provider events, or read lazily in
        /// Invalidate.
        /// </summary>
        private ResourceAffinityConfiguration? _config;

        private ApiClientProviderControl _apiClientProvider;

        private DesktopConfigurationProviderControl _enterProvider;

        private GridCardControl? _selectedCard;

        private GridPickerItemViewModel[]? _allGrids;

        /// <summary>
        /// Both affinity events store the new configuration and rebuild the list, so the
        /// preselected card follows the stored grid.
        /// </summary>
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

        /// <summary>
        /// Returns while disabled. It uses the cached configuration or the provider's current
        /// value, and stops if both are null.
        /// </summary>
        private void Invalidate()
        {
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

            // A closed modal opens itself when the affinity lacks an environment id or a grid id.
            if (!IsOpen)
            {
                if (!_config.EnvironmentSecondaryId.HasValue || !_config.GridSecondaryId.HasValue)
                {
                    IsOpen = true;
                }
            }

            ClearCardList();

            // Each call starts a new DataRefresher coroutine after the old cards are removed.
            StartCoroutine(DataRefresher());
        }
    }
}
