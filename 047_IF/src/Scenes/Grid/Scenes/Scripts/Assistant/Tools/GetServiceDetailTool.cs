/*
 * Exposes an assistant tool that reports on one named service, built on FallbackToolBase so an
 * empty API answer can be replaced by data from the facility data source. ExecuteApiAsync fetches
 * the service detail. Only when that detail is non-empty does it append a text report of the
 * service's platform, read through an optional delegate and capped at PlatformReadTimeout.
 * IsEmptyResult treats an empty string or the JSON text null as empty, which routes the base class
 * into BuildFallback.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using Microsoft.Extensions.Logging;
using IF.AI.Assistant.Abstractions.Activity;
using Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools;

using UnityDebug = UnityEngine.Debug;

[Description("Deep-dives into a single service: error rate, latency, top errors, top endpoints, and dependencies. Use this to answer 'Tell me about [service]', 'How is [service] doing?', or drill into a specific service from GetServiceMap results. Also says what the grid shows on that node's platform: whether it is red, and the failed calls and error logs filed on it. For a database, cache or other dependency that sends no telemetry of its own, that platform part is where its failures show.")]
public sealed class GetServiceDetailTool : FallbackToolBase<ServiceNameParameters>
{
	/// <summary>
	/// How long the platform part of the report is allowed to take before the API
	/// result is returned on its own.
	/// </summary>
	internal static readonly TimeSpan PlatformReadTimeout = TimeSpan.FromSeconds(2);

	private readonly Func<string, CancellationToken, Task<PlatformView>>? _readPlatform;

	public GetServiceDetailTool(ApmToolContext context, Func<string, CancellationToken, Task<PlatformView>>? readPlatform = null)
		: base(context)
	{
		this._readPlatform = readPlatform;
	}

	public override string Name => "GetServiceDetail";
	public override string Description => "Deep-dives into a single service: error rate, latency, top errors, top endpoints, and dependencies. Use this to answer 'Tell me about [service]', 'How is [service] doing?', or drill into a specific service from GetServiceMap results. Also says what the grid shows on that node's platform: whether it is red, and the failed calls and error logs filed on it. For a database, cache or other dependency that sends no telemetry of its own, that platform part is where its failures show.";

	protected override string ActionDescription => "Retrieved service detail";

	protected override async Task<string> ExecuteApiAsync(ServiceNameParameters parameters, CancellationToken cancellationToken)
	{
		var client = this.Context.GetClient();
		var gridId = this.Context.GetGridSecondaryId();
		this.Context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} service={ServiceName}", Name, gridId, parameters.ServiceName);
		UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> service={parameters.ServiceName}");
		var result = await client.GetServiceDetailAsync(gridId, parameters.ServiceName, null, null, cancellationToken);
		var apiJson = JsonSerializer.Serialize(result);

		// A null API result serializes to the text null. Returning it unchanged lets the base
		// class see it as empty and try the realtime fallback, rather than appending a platform
		// report to nothing.
		if (this.IsEmptyResult(apiJson))
			return apiJson;

		var platformPart = await ReadPlatformAsync(parameters.ServiceName, cancellationToken);
		// The result is JSON followed by a blank line and plain text, so the base class finds it
		// non-empty and returns it as is.
		return platformPart == null ? apiJson : apiJson + "\n\n" + platformPart;
	}

	private async Task<string?> ReadPlatformAsync(string serviceName, CancellationToken cancellationToken)
	{
		if (this._readPlatform == null || string.IsNullOrWhiteSpace(serviceName))
			return null;

		try
		{
			var read = this._readPlatform(serviceName, cancellationToken);
			// A read taking 3 s loses to the 2 s delay, so the API JSON is returned alone and the
			// read is left running. A cancelled token completes the delay as cancelled, which also
			// wins and gives null.
			var winner = await Task.WhenAny(read, Task.Delay(PlatformReadTimeout, cancellationToken));
			if (winner != read)
				return null;

			return PlatformViewReport.Format(await read, DateTimeOffset.UtcNow);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Cancellation passes the filter above and propagates to the base class's
			// FallbackPolicy. Any other failure here drops only the platform part.
			this.Context.Logger.LogWarning("[Tool] {ToolName} could not read the platform: {Error}", Name, ex.Message);
			return null;
		}
	}

	protected override bool IsEmptyResult(string json) =>
		string.IsNullOrEmpty(json) || json == "null";

	protected override object? BuildFallback(IFacilityDataSource dataSource, ServiceNameParameters parameters)
	{
		var services = dataSource.GetServiceByName(parameters.ServiceName);
		if (services.Count == 0) return null;

		var totalOps = services.Sum(i => i.OperationCount);
		var totalSpans = services.Sum(i => i.TotalSpans);
		// Example: spans 400, 600 and 0 with errors 10, 20 and 0 give 30 / 1000 = 0.03. With no
		// spans the rate stays 0 rather than NaN, which System.Text.Json refuses by default.
		var errorRate = totalSpans > 0 ? (double)services.Sum(i => i.TotalErrors) / totalSpans : 0;

		return new
		{
			source = "realtime",
			service = parameters.ServiceName,
			instances = services.Count,
			totalOperations = totalOps,
			errorRate,
			platforms = services
		};
	}
}
