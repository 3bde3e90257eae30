/*
 * Exposes a no-argument assistant tool that asks the APM client for deployment changes on the
 * current grid and returns them as JSON text for the model. ExecuteAsync reads the client and grid
 * id from ApmToolContext on every call and logs to the ILogger and the Unity console. It then
 * awaits GetDeploymentChangesAsync and serializes its result, while a thrown exception becomes a
 * Failure with its message. GetActionSummary maps the ToolResult to an Analysis action.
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

[Description("Detects what changed by comparing current spans against a 30-minute baseline: new service versions, new services, new endpoints, new hosts. Use this to answer 'What changed?', 'What touched it last?', 'Who changed it?', 'Was there a deployment?', or 'Did anything change before the errors started?'. Flags changes that correlate with error onset.")]
public sealed class GetDeploymentCorrelationTool : ToolBase<EmptyParameters>, IToolWithActionSummary
{
	private readonly ApmToolContext _context;


	public GetDeploymentCorrelationTool(ApmToolContext context)
	{
		this._context = context;
	}


	/// <summary>
	/// This tool name differs from the client method it calls, GetDeploymentChangesAsync; the model
	/// sees only this name.
	/// </summary>
	public override string Name => "GetDeploymentCorrelation";
	public override string Description => "Detects what changed by comparing current spans against a 30-minute baseline: new service versions, new services, new endpoints, new hosts. Use this to answer 'What changed?', 'What touched it last?', 'Who changed it?', 'Was there a deployment?', or 'Did anything change before the errors started?'. Flags changes that correlate with error onset.";


	public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
	{
		try
		{
			var client = this._context.GetClient();
			var gridId = this._context.GetGridSecondaryId();
			this._context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
			UnityDebug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
			var result = await client.GetDeploymentChangesAsync(gridId, null, null, cancellationToken);

			return ToolResult.Success(JsonSerializer.Serialize(result));
		}
		catch (Exception ex)
		{
			return ToolResult.Failure(ex.Message);
		}
	}


	/// <summary>
	/// The parameters argument is unused; the summary text and the Success flag depend only on
	/// result.IsSuccess.
	/// </summary>
	public AssistantAction GetActionSummary(object parameters, ToolResult result)
	{
		return new AssistantAction
		{
			Description = result.IsSuccess ? "Detected deployment changes" : "Failed to detect changes",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
