/*
 * Returns the current grid's metadata as JSON for the assistant, with no fallback path.
 * ExecuteAsync takes the general client and grid secondary id from the shared ApmToolContext, logs
 * through the context logger and the Unity console, awaits GetGridAsync and wraps the serialized
 * grid in a success result. GetActionSummary turns that result into a Fetching action whose text
 * and Success flag follow IsSuccess.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.ComponentModel;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Retrieves metadata about the current grid (monitoring environment). Returns the grid's name, configuration, and other properties. Use this to understand which environment the user is looking at.")]
    public sealed class GetGridInfoTool : ToolBase<EmptyParameters>,
        IToolWithActionSummary
    {
        /// <summary>
        /// Context passed in at construction and kept for the tool's lifetime; it supplies the
        /// client, grid id and logger on every call.
        /// </summary>
        private readonly ApmToolContext _context;

        public GetGridInfoTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetGridInfo";

        public override string Description =>
            "Retrieves metadata about the current grid (monitoring environment/workspace). " +
            "Returns the grid's name, configuration, and properties. " +
            "Use this only when you need to know which environment the user is viewing. " +
            "For system health or diagnostics, use GetSystemHealth or GetDiagnosis instead.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                // This tool asks the context for GetGeneralClient, while the other tools here call
                // GetClient.
                var client = _context.GetGeneralClient();
                var gridId = _context.GetGridSecondaryId();
                
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId}",
                    Name, gridId);
                // The color tag is Unity rich text that tints the tool name in the console.
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");
                
                var grid = await client.GetGridAsync(gridId);
                
                return ToolResult.Success(JsonSerializer.Serialize(grid));
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is turned into a failure result instead
                // of propagating; only the message survives, the stack trace is dropped.
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The parameters are ignored because the tool takes none; the summary depends only on
            // the result.
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? "Retrieved grid information"
                    : "Failed to get grid information",
                Category = ActionCategory.Fetching,
                Success = result.IsSuccess
            };
        }
    }
}
