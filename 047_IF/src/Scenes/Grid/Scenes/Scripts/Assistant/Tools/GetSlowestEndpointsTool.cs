/*
 * Exposes a no-argument assistant tool that asks the APM client for the slowest endpoints of the
 * current grid and returns the serialized result. It shares the plain tool path: the client and
 * grid id come from ApmToolContext, and a line goes to the ILogger and a rich-text line to the
 * Unity console. One awaited call follows, and any exception is mapped to a Failure with its
 * message.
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
/// The count of 20 and the P99 ranking are stated to the model here. This class passes no count and
/// does no sorting, so both rest on what the client returns.
/// </summary>
[Description("Shows the top 20 slowest endpoints ranked by P99 latency. Use this to answer 'What's slow?', 'Which endpoints are the slowest?', or 'Show me the bottlenecks'.")]
public sealed class GetSlowestEndpointsTool : ToolBase<EmptyParameters>, IToolWithActionSummary
{
	private readonly ApmToolContext _context;


	public GetSlowestEndpointsTool(ApmToolContext context)
	{
		this._context = context;
	}


	public override string Name => "GetSlowestEndpoints";
	public override string Description => "Shows the top 20 slowest endpoints ranked by P99 latency. Use this to answer 'What's slow?', 'Which endpoints are the slowest?', or 'Show me the bottlenecks'.";


	public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
	{
		try
		{
			var client = this._context.GetClient();
			var gridId = this._context.GetGridSecondaryId();
			this._context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
			UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
			var result = await client.GetSlowestEndpointsAsync(gridId, null, null, null, null, cancellationToken);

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
			Description = result.IsSuccess ? "Listed slowest endpoints" : "Failed to list endpoints",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
