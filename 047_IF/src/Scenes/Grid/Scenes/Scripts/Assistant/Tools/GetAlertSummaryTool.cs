/*
 * Exposes a no-argument assistant tool that asks the APM client for an alert summary of the
 * current grid and hands the result back as JSON text. ExecuteAsync resolves the client and grid
 * id from the shared ApmToolContext, logs the call to both the ILogger and the Unity console,
 * awaits the client and serializes whatever it returns. Any exception becomes a Failure carrying
 * only its message. GetActionSummary then turns that ToolResult into an Analysis action for the
 * activity display.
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
/// The threshold figures in this text are what the model is told. This class does not apply them:
/// it only relays the client's result.
/// </summary>
[Description("Evaluates the grid's current system-health numbers against fixed thresholds and lists what is breaching. Computed on demand from the spans in the window: a point-in-time check, not a background watch, and nothing is notified or paged. Thresholds: system Apdex below 0.7 is DEGRADED; a service with no requests in the window is SERVICE_DOWN; a service error rate above 10% is CRITICAL and above 1% is WARNING. Use this when asked what is breaching or needs attention. GetSystemHealth returns the same underlying numbers without the threshold verdicts; follow up with GetDiagnosis for root cause.")]
public sealed class GetAlertSummaryTool : ToolBase<EmptyParameters>, IToolWithActionSummary
{
	private readonly ApmToolContext _context;


	public GetAlertSummaryTool(ApmToolContext context)
	{
		this._context = context;
	}


	public override string Name => "GetAlertSummary";
	public override string Description => "Evaluates the grid's current system-health numbers against fixed thresholds and lists what is breaching. Computed on demand from the spans in the window: a point-in-time check, not a background watch, and nothing is notified or paged. Thresholds: system Apdex below 0.7 is DEGRADED; a service with no requests in the window is SERVICE_DOWN; a service error rate above 10% is CRITICAL and above 1% is WARNING. Use this when asked what is breaching or needs attention. GetSystemHealth returns the same underlying numbers without the threshold verdicts; follow up with GetDiagnosis for root cause.";


	public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
	{
		// Every exception, cancellation included, ends in the catch below and comes back as a
		// Failure holding only ex.Message.
		try
		{
			var client = this._context.GetClient();
			var gridId = this._context.GetGridSecondaryId();
			this._context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
			UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
			var result = await client.GetAlertSummaryAsync(gridId, null, null, cancellationToken);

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
			Description = result.IsSuccess ? "Generated alert summary" : "Failed to generate alert summary",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
