/*
 * Exposes a no-argument assistant tool that fetches an incident timeline for the current grid from
 * the APM client and returns it serialized to JSON. The client and grid id are resolved from the
 * shared ApmToolContext on each call rather than cached. The call is logged to the ILogger and the
 * Unity console, and any exception is caught and reported as a Failure with its message.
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
/// The instruction to use this AFTER GetDiagnosis is guidance for the model only; nothing in this
/// class checks that GetDiagnosis ran first.
/// </summary>
[Description("Reconstructs a chronological incident timeline showing when each service first errored, spiked in latency, or degraded. Use this to answer 'What happened?', 'Walk me through the incident', or 'When did things start going wrong?'. Returns time-ordered events. Use AFTER GetDiagnosis identifies an issue.")]
public sealed class GetIncidentTimelineTool : ToolBase<EmptyParameters>, IToolWithActionSummary
{
	private readonly ApmToolContext _context;


	public GetIncidentTimelineTool(ApmToolContext context)
	{
		this._context = context;
	}


	public override string Name => "GetIncidentTimeline";
	public override string Description => "Reconstructs a chronological incident timeline showing when each service first errored, spiked in latency, or degraded. Use this to answer 'What happened?', 'Walk me through the incident', or 'When did things start going wrong?'. Returns time-ordered events. Use AFTER GetDiagnosis identifies an issue.";


	public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
	{
		try
		{
			var client = this._context.GetClient();
			var gridId = this._context.GetGridSecondaryId();
			this._context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
			UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
			var result = await client.GetIncidentTimelineAsync(gridId, null, null, cancellationToken);

			// If the client returns null, JsonSerializer.Serialize yields the text null, and that
			// is still reported as Success.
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
			Description = result.IsSuccess ? "Built incident timeline" : "Failed to build timeline",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
