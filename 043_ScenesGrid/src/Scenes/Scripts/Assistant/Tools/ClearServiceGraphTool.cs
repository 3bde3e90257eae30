/*
 * Assistant tool that asks the service map to start removing all of its facilities and reports the
 * plan it returns. ExecuteAsync queues the work on the UI thread and hands back a task that the
 * queued callback completes. There are three outcomes: a failure when no map is present, a success
 * carrying the schedule text, or a failure carrying an exception's message. GetActionSummary turns
 * that result into a System-category activity entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.Unity.Threading.Tasks.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [System.ComponentModel.Description("Clears every facility from the service map in the grid the user is looking at. The map refills from live telemetry within seconds — this shows what is arriving now, it does not delete or stop any service.")]
    public sealed class ClearServiceGraphTool
        : ToolBase<EmptyParameters>
        , IToolWithActionSummary
    {
        /// <summary>
        /// Called on the UI thread at execution time, not in the constructor, so the map is
        /// resolved for whichever scene is current when the tool runs.
        /// </summary>
        private readonly Func<ServiceDiagnosticsManagerControl> _resolveFacilities;
        private readonly UIThreadRunner                      _uiThread;

        public ClearServiceGraphTool(
            Func<ServiceDiagnosticsManagerControl> resolveFacilities,
            UIThreadRunner                      uiThread)
        {
            _resolveFacilities = resolveFacilities ?? throw new ArgumentNullException(nameof(resolveFacilities));
            _uiThread          = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
        }

        public override string Name => "ClearServiceGraph";

        public override string Description =>
            "Clears every facility from the service map in the grid the user is looking at, including phantoms. "
            + "Use it when the user asks to clear, reset or empty the graph, the map or the grid. The map refills "
            + "from live telemetry within seconds: this shows what is arriving now rather than everything "
            + "accumulated since the scene loaded. It does not delete, stop or affect any real service, and it "
            + "does not clear anything in Shoebox.";

        public override Task<ToolResult> ExecuteAsync(
            EmptyParameters  parameters,
            CancellationToken cancellationToken = default)
        {
            // Unity teardown must stay on the main thread; BeginClear spreads the removal over
            // per-tick budgets.
            var done = new TaskCompletionSource<ToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _uiThread.Execute(() =>
            {
                try
                {
                    var manager = _resolveFacilities();
                    if (manager == null)
                    {
                        done.TrySetResult(ToolResult.Failure(
                            "There is no service map in the scene the user is looking at, so there is nothing to clear."));
                        return;
                    }

                    // Success is reported as soon as the removal is scheduled, not when it
                    // finishes; plan.Scheduled() supplies the wording sent back.
                    var plan = manager.BeginClear();
                    Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> clearing={plan.Requested} budget={plan.BudgetPerTick}");
                    done.TrySetResult(ToolResult.Success(plan.Scheduled()));
                }
                catch (Exception ex)
                {
                    // Any exception from resolving or scheduling becomes a failed result, so the
                    // returned task completes instead of faulting.
                    done.TrySetResult(ToolResult.Failure(ex.Message));
                }
            });
            // This task completes only after the UI thread has run the queued callback.
            return done.Task;
        }

        /// <summary>
        /// Only success or failure shapes this entry; the parameters are ignored because the tool
        /// takes none.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result) => new AssistantAction
        {
            Description = result.IsSuccess ? "Clearing the service map" : "Failed to clear the service map",
            Category    = ActionCategory.System,
            Success     = result.IsSuccess
        };
    }
}
