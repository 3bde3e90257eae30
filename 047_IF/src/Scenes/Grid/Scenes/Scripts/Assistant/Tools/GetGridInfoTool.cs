/*
 * Fetches the current grid's metadata for the assistant through the general API client and returns
 * it as serialized JSON wrapped in a ToolResult. It derives straight from ToolBase, holds its own
 * context reference and has no local-data path. Any exception becomes a failed result carrying
 * only the exception message. GetActionSummary turns the outcome into a short activity entry.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.App.Http.Api.Client;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Retrieves metadata about the current grid (monitoring environment). Returns the grid's name, configuration, and other properties. Use this to understand which environment the user is looking at.")]
    public sealed class GetGridInfoTool : ToolBase<EmptyParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly ApmToolContext _context;

        public GetGridInfoTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetGridInfo";

        public override string Description =>
            "Retrieves metadata about the current grid (monitoring environment/workspace). Returns the grid's name, configuration, and properties. Use this only when you need to know which environment the user is viewing. For system health or diagnostics, use GetSystemHealth or GetDiagnosis instead.";

        /// <summary>
        /// The context lookups sit inside the try, so a failure to obtain the client or the grid id
        /// also ends in a Failure result rather than an exception.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetGeneralClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                var result = await client.GetGridAsync(gridId);
                return ToolResult.Success(System.Text.Json.JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Ignores the parameters, since the tool takes none, and reports only success or failure
        /// under the Custom category.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Retrieved grid information" : "Failed to get grid information",
                Category = ActionCategory.Custom,
                Success = result.IsSuccess
            };
        }
    }
}
