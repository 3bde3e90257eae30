/*
 * Keeps a screen ring filled with chart images from the APM API. ChartsLoader fetches the
 * dashboard tile list on a worker task, then creates or reuses one screen per tile and starts a
 * ChartRefresher coroutine for each chart. Each refresher renders its chart on a worker task and
 * pushes the image bytes into that screen's sprite binding. Both coroutines check the task every
 * half second instead of awaiting it, so task results are only used on Unity's main thread.
 * OnEnable must run first, because it resolves the API client provider that every other method
 * uses.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Binding.Scripts;
using IF.Unity.UI.Binding.Scripts.OneWay;
using IF.Unity.UI.ContentScreen.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Core.Scripts
{
	/// <summary>
	/// Fetches chart images from the APM API and binds them to panels.
	/// </summary>
	[RequireComponent(typeof(ScreenRingControl))]
	public class ChartScreenRingContentManagerControl : ScreenRingContentManagerControl
	{
		[Range(1000, 4000)]
		public int Width = 1280;

		[Range(500, 3000)]
		public int Height = 720;

		[Range(60, 900)]
		public int LastNMinutes = 60;

		[Range(30, 900)]
		public int SecondsBeforeRefresh = 60;

		/// <summary>
		/// One sprite binding per chart secondary id, so later refreshes reuse the same screen
		/// instead of adding duplicates.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, SpriteOneWayBinding> _bindings =
			new ConcurrentDictionary<Guid, SpriteOneWayBinding>();

		private ApiClientProviderControl _apiClientProvider;

		private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);

		private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();

		private readonly Subject<long> _chartsLoaded = new Subject<long>();

		protected override void OnEnable()
		{
			base.OnEnable();
			this.GetSingleInstanceComponent<UIThreadRunner>();
			_apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
			_chartsLoaded.DisposeWith(this);
		}

		public void RefreshCharts()
		{
			StartCoroutine(ChartsLoader(CancellationToken));
		}

		protected IEnumerator ChartsLoader(CancellationToken cancellationToken)
		{
			if (!_apiClientProvider.IsOnline())
				yield break;

			if (!_apiClientProvider.ResourceAffinityProvider.IsConfigured)
				yield break;

			using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(90));
			// The work is cancelled when either the component's token fires or 90 seconds pass,
			// whichever comes first.
			using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
			var task = Task.Run(GetDashboardTiles, linkedSource.Token);

			// Checking every half second keeps the frame loop running, and the result is read back
			// here on the main thread.
			while (!task.IsCompleted)
				yield return _waitHalfSecond;

			// A faulted fetch is logged and no screens are touched.
			if (task.Exception != null)
			{
				Debug.LogException(task.Exception);
				yield break;
			}

			// Each tile gets a screen on the ring, titled by its chart, and the chart rendered into it.
			foreach (var tile in task.Result ?? (ICollection<DashboardTileViewModel>)Array.Empty<DashboardTileViewModel>())
			{
				// A screen whose title matches the tile is reused, otherwise a new one is added.
				// Either way its sprite content is bound at Width × Height, which is 1280 × 720 by
				// default.
				var binding = _bindings.GetOrAdd(tile.ChartSecondaryId, _ =>
					(TryGetScreen(tile.Title, out var screen) ? screen : AddScreen(tile.Title))
						.GetComponent<PanelContentControl>().SpriteContent.Bind(Width, Height));
				// Each chart gets its own coroutine, so the charts render concurrently and a slow
				// chart does not hold up the others.
				RefreshChart(tile.ChartSecondaryId, binding);
			}

			// Sends -1 and then completes, so subscribers get one notification. A completed
			// Subject ignores values sent on later refreshes.
			_chartsLoaded.OnNext(-1);
			_chartsLoaded.OnCompleted();

			yield return _waitEndOfFrame;
		}

		private async Task<ICollection<DashboardTileViewModel>> GetDashboardTiles()
		{
			var client = _apiClientProvider.GetApmClient();
			var timeZone = TimeZoneInfo.Local.StandardName;
			// This reads the grid id without a null check. Callers reach it only after
			// IsConfigured has been checked.
			var resourceGroupId = _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId.Value;
			var dashboard = await client.GetDashboardAsync(resourceGroupId, Guid.Empty, CancellationToken.None).ConfigureAwait(false);
			return dashboard.Items;
		}

		public void RefreshChart(Guid chartId, SpriteOneWayBinding binding)
		{
			StartCoroutine(ChartRefresher(chartId, binding, CancellationToken));
		}

		protected IEnumerator ChartRefresher(Guid chartId, SpriteOneWayBinding binding, CancellationToken cancellationToken)
		{
			if (!_apiClientProvider.IsOnline())
				yield break;

			if (!_apiClientProvider.ResourceAffinityProvider.IsConfigured)
				yield break;

			using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(90));
			using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
			var linkedCancellationToken = linkedSource.Token;
			var task = Task.Run(GenerateDashboardChart, linkedCancellationToken);

			while (!task.IsCompleted)
				yield return _waitHalfSecond;

			if (task.Exception != null)
			{
				Debug.LogException(task.Exception);
				yield break;
			}

			var imageBytes = task.Result;
			// The image bytes go to the binding on the main thread, where the sprite can be
			// updated.
			binding.Next(imageBytes);

			yield return _waitEndOfFrame;

			async Task<byte[]> GenerateDashboardChart()
			{
				var client = _apiClientProvider.GetApmClient();
				var timeZone = TimeZoneInfo.Local.StandardName;
				var resourceGroupId = _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId.Value;
				// The chart covers the last LastNMinutes minutes, because start and end are left
				// null. It is rendered at the binding's own size, so the image matches the sprite
				// it fills.
				using var chartFileResponse = await client
					.RenderChartAsync(
						resourceGroupId: resourceGroupId,
						chartId: chartId,
						width: binding.Width,
						height: binding.Height,
						startUtc: null,
						endUtc: null,
						theme: "dark",
						lastNMinutes: LastNMinutes,
						timeZone: timeZone,
						cancellationToken: linkedCancellationToken)
					.ConfigureAwait(false);
				// Copying the response stream into memory yields the byte array before the
				// response is disposed.
				using var memoryStream = new MemoryStream();
				await chartFileResponse.Stream.CopyToAsync(memoryStream, linkedCancellationToken).ConfigureAwait(false);
				return memoryStream.ToArray();
			}
		}
	}
}
