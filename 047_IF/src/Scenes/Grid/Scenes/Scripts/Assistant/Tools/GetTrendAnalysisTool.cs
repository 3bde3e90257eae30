/*
 * Exposes a no-argument assistant tool that asks the APM client for a trend analysis of the
 * current grid and returns it as JSON text. ExecuteAsync resolves the client and grid id from
 * ApmToolContext and logs the call to the ILogger and the Unity console. It then awaits
 * GetTrendAnalysisAsync with both optional arguments null and serializes the result. A thrown
 * exception, cancellation included, is caught and returned as a Failure holding only its message.
 * GetActionSummary turns the result into an Analysis action.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools;

using UnityDebug = UnityEngine.Debug;

using System.Threading.Tasks;

/// <summary>
/// The improving/stable/degrading labels and percent changes come from the client's result; this
/// class does no classification of its own.
/// </summary>
[Description("Analyses latency, error rate, and throughput trends by comparing recent performance against a baseline. Use this to answer 'Is latency getting worse?', 'Are error rates trending up?', or 'Is the system degrading?'. Returns per-service trend classification (improving/stable/degrading) with percent-change breakdowns. Use AFTER GetSystemHealth or GetDiagnosis to understand whether issues are getting better or worse.")]
public sealed class GetTrendAnalysisTool : ToolBase<EmptyParameters>, IToolWithActionSummary
{
	private readonly ApmToolContext _context;


	public GetTrendAnalysisTool(ApmToolContext context)
	{
		this._context = context;
	}


	public override string Name => "GetTrendAnalysis";
	public override string Description => "Analyses latency, error rate, and throughput trends by comparing recent performance against a baseline. Use this to answer 'Is latency getting worse?', 'Are error rates trending up?', or 'Is the system degrading?'. Returns per-service trend classification (improving/stable/degrading) with percent-change breakdowns. Use AFTER GetSystemHealth or GetDiagnosis to understand whether issues are getting better or worse.";


	public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
	{
		try
		{
			var client = this._context.GetClient();
			var gridId = this._context.GetGridSecondaryId();
			this._context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
			// Wraps the tool name in a Unity rich-text color tag for the Unity console, alongside
			// the structured ILogger entry above.
			UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
			var result = await client.GetTrendAnalysisAsync(gridId, null, null, cancellationToken);

			return ToolResult.Success(JsonSerializer.Serialize(result));
		}
		catch (Exception ex)
		{
			return ToolResult.Failure(ex.Message);
		}
	}


	public AssistantAction GetActionSummary(object parameters, ToolResult result)
	{
		return new AssistantAction
		{
			Description = result.IsSuccess ? "Analysed performance trends" : "Failed to analyse trends",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
