/*
 * Asks the APM client for the grid's pressure points and hands the response back to the assistant
 * as serialized JSON in a ToolResult. The shared context supplies both the client and the grid id,
 * and each call is logged to the structured logger and the Unity console. Any exception, from
 * context lookup through serialization, is turned into a failed result carrying its message. An
 * empty response is returned as it stands, with no local-data substitute.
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
    [Description("Detects services under active pressure by comparing current window against a 30-minute baseline. Use this to answer 'Where is the pressure building?', 'What's about to break?', or 'Which services are under load?'. Returns services ranked by composite pressure score with latency spikes, error surges, and traffic spikes identified. This is PROACTIVE — it finds problems before they become incidents.")]
    public sealed class GetPressurePointsTool : ToolBase<EmptyParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly ApmToolContext _context;

        public GetPressurePointsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetPressurePoints";

        public override string Description =>
            "Detects services under active pressure by comparing current window against a 30-minute baseline. Use this to answer 'Where is the pressure building?', 'What's about to break?', or 'Which services are under load?'. Returns services ranked by composite pressure score with latency spikes, error surges, and traffic spikes identified. This is PROACTIVE — it finds problems before they become incidents.";

        /// <summary>
        /// Takes no input; the grid is always the one the shared context currently reports.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // Both optional arguments are null and the token is forwarded. If the client
                // throws on cancellation, the catch below reports it as an ordinary failure.
                var result = await client.GetPressurePointsAsync(gridId, null, null, cancellationToken);
                return ToolResult.Success(System.Text.Json.JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Parameters are ignored; the summary depends only on IsSuccess.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Detected pressure points" : "Failed to detect pressure points",
                Category = ActionCategory.Custom,
                Success = result.IsSuccess
            };
        }
    }
}
