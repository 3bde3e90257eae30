/*
 * Exposes a no-argument assistant tool that asks the APM client to compare two time windows for
 * the current grid and returns the serialized result. It follows the same path as the other plain
 * tools. The context supplies the client and grid id, and the call is logged twice. The awaited
 * result is serialized with System.Text.Json, and any exception is turned into a Failure with its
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

[Description("Compares system performance between two time windows (e.g., now vs yesterday). Use this to answer 'How does this compare to yesterday?', 'Is this normal?', or 'What's different about today?'. Flags services with >20% change in latency, error rate, or throughput.")]
public sealed class GetComparisonTool : ToolBase<EmptyParameters>, IToolWithActionSummary
{
	private readonly ApmToolContext _context;


	public GetComparisonTool(ApmToolContext context)
	{
		this._context = context;
	}


	public override string Name => "GetComparison";
	/// <summary>
	/// The model-facing text lives both here and in the Description attribute above. The two are
	/// separate strings, so editing one leaves the other as it is.
	/// </summary>
	public override string Description => "Compares system performance between two time windows (default: last 15 min vs same window yesterday). Use this to answer 'How does this compare to yesterday?', 'Is this normal?', or 'What's different about today?'. Flags services with >20% change in latency, error rate, or throughput.";


	public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
	{
		try
		{
			var client = this._context.GetClient();
			var gridId = this._context.GetGridSecondaryId();
			this._context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
			UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
			// All four optional arguments go as null, since the tool takes no parameters to fill
			// them.
			var result = await client.GetComparisonAsync(gridId, null, null, null, null, cancellationToken);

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
			Description = result.IsSuccess ? "Compared time windows" : "Failed to compare",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
