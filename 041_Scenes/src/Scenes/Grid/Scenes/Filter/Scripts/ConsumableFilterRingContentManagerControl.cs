/*
 * Fetches the trace filter options seen in the last hour for the current grid and hands them to
 * the filter control on the ring's second screen. It can also wipe every active trace and log
 * filter. OnEnable resolves the shared API client, preferences and filter manager components, so
 * the refresh and clear methods rely on the component having been enabled first. The HTTP call
 * runs on a thread-pool task, and a coroutine polls it from Unity's main thread. The screen
 * controls are therefore only touched on the main thread, once the result is ready.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.App;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Scenes.Grid.Scenes.Filter.Scripts
{

    [RequireComponent(typeof(ScreenRingControl))]
    public class ConsumableFilterRingContentManagerControl : ScreenRingContentManagerControl
    {
        /// <summary>
        /// Polling interval for the fetch task, so a finished request is noticed up to half a
        /// second late.
        /// </summary>
        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);

        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();

        private ApiClientProviderControl _apiClientProvider;
        private IF.Unity.Preferences.Scripts.PreferencesManagerControl _preferencesManager;
        private FilterManagerControl _filtersManager;

        protected override void OnEnable()
        {
            base.OnEnable();

            _ = this.GetSingleInstanceComponent<UIThreadRunner>();
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
            _preferencesManager = this.GetSingleInstanceComponent<IF.Unity.Preferences.Scripts.PreferencesManagerControl>();
            _filtersManager = this.GetSingleInstanceComponent<FilterManagerControl>();
        }

        protected IEnumerator FilterRefresher(IF.Unity.APM.ResourceAffinity.Scripts.ResourceAffinityConfiguration config, CancellationToken cancellationToken)
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The time window is computed when the call is made, from one hour before now up to
            // now. The request itself receives CancellationToken.None, so cts.Token only stops the
            // task if cancellation happens before it starts; a request already sent runs to its
            // end.
            Task<TraceFilterListViewModel> task = Task.Run(async () => await _apiClientProvider.GetApmClient().GetTraceFiltersAsync(config.GridSecondaryId.Value, DateTime.UtcNow - TimeSpan.FromHours(1), DateTime.UtcNow, CancellationToken.None).ConfigureAwait(false), cts.Token);

            // Polling with yields keeps the main thread free while the request runs on the thread
            // pool.
            while (!task.IsCompleted)
            {
                yield return _waitHalfSecond;
            }

            // Checking Status before reading Result keeps a faulted or cancelled task from
            // throwing inside the coroutine. Caller cancellation during the wait, failure and a
            // null response all end quietly without touching the UI.
            if (cts.IsCancellationRequested || task.Status != TaskStatus.RanToCompletion || task.Result == null)
            {
                yield break;
            }

            // The index is zero-based, so this is the second screen; ElementAt throws if the ring
            // has fewer than two screens.
            var cont = Screens.ElementAt(1).GetComponent<ConsumableFilterControl>(); // services
            cont.Prepare(task.Result);
            cont.ClearFiltersOptions();
            // Marks as active the trace filters saved for the current grid, read from the filter
            // manager.
            cont.SetActiveFilters(_filtersManager.Filters.TraceFilters);
        }

        /// <summary>
        /// Uses the component's own CancellationToken. Does nothing until a resource affinity is
        /// configured, because the request needs the grid's secondary id.
        /// </summary>
        public void RefreshFilterOptions()
        {
            if (!_apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                return;
            }

            IF.Unity.APM.ResourceAffinity.Scripts.ResourceAffinityConfiguration affinityForGrid = _apiClientProvider.ResourceAffinityProvider.Value;
            StartCoroutine(FilterRefresher(affinityForGrid, CancellationToken));
        }

        /// <summary>
        /// Skips the configured check; the caller supplies both the configuration and the token.
        /// </summary>
        public void RefreshFilterOptions(IF.Unity.APM.ResourceAffinity.Scripts.ResourceAffinityConfiguration config, CancellationToken cancellationToken)
        {
            StartCoroutine(FilterRefresher(config, cancellationToken));
        }

        /// <summary>
        /// Order matters: clear the stored lists, persist them, rebuild the applicators (which
        /// notifies subscribers), reset every screen, then reload the options.
        /// </summary>
        public void ClearActiveFilters()
        {
            _filtersManager.Filters.TraceFilters.Clear();
            _filtersManager.Filters.LogFilters.Clear();
            _filtersManager.Save();

            _filtersManager.UpdateFilters();

            // Each screen is expected to carry a ConsumableFilterControl; GetComponent yields null
            // otherwise and the calls below would throw.
            foreach (GameObject screen in Screens)
            {
                ConsumableFilterControl component = screen.GetComponent<ConsumableFilterControl>();
                component.ClearActiveFilters();
                component.ClearFiltersOptions();
            }

            if (_apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                // CancellationToken.None keeps this reload from being cut short by this
                // component's token.
                RefreshFilterOptions(_apiClientProvider.ResourceAffinityProvider.Value, CancellationToken.None);
            }
        }
    }
}
