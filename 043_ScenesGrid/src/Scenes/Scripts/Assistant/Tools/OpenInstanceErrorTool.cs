/*
 * Implements an assistant tool that resolves a service and one of its instances, then moves the
 * user to the trace of that instance's newest recorded error. All grid lookups and teleports
 * happen inside one callback on the UI thread, which completes a TaskCompletionSource that
 * ExecuteAsync returns at once. Every outcome, including an exception, becomes a ToolResult rather
 * than a thrown error. GetActionSummary turns the same parameters and the result into a navigation
 * entry for the assistant's activity record.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Points the user at a service instance's last error by taking them into its trace, which the
    /// grid already shows as its own routed spans. The trace is the one surface that answers "what
    /// failed" end to end, stack frames and all, and the grid is where the user can stand in it.
    ///
    /// When the trace is no longer on the grid, the user is taken to the service's platform and the
    /// trace id is returned, so the assistant can still fetch it through GetTrace.
    /// </summary>
    [System.ComponentModel.Description(
        "Takes the user to the trace of a service instance's newest error.")]
    public sealed class OpenInstanceErrorTool : ToolBase<OpenInstanceErrorParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        /// <summary>
        /// These are resolvers rather than stored instances, so each call reads whatever control is
        /// current at that moment.
        /// </summary>
        private readonly Func<ServiceDiagnosticsManagerControl> _resolveFacilities;
        private readonly Func<TraceDiagnosticsManagerControl> _resolveTraces;
        private readonly Func<AvatarManagerControl> _resolveAvatar;
        private readonly UIThreadRunner _uiThread;

        public OpenInstanceErrorTool(
            Func<ServiceDiagnosticsManagerControl> resolveFacilities,
            Func<TraceDiagnosticsManagerControl> resolveTraces,
            Func<AvatarManagerControl> resolveAvatar,
            UIThreadRunner uiThread)
        {
            // All four dependencies are required. A missing one throws here instead of failing
            // later on the UI thread.
            _resolveFacilities = resolveFacilities ?? throw new ArgumentNullException(nameof(resolveFacilities));
            _resolveTraces = resolveTraces ?? throw new ArgumentNullException(nameof(resolveTraces));
            _resolveAvatar = resolveAvatar ?? throw new ArgumentNullException(nameof(resolveAvatar));
            _uiThread = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
        }

        public override string Name => "OpenInstanceError";

        public override string Description =>
            "Takes the user into the trace of a service instance's newest error, so they can see what failed. " +
            "Give the service name, and the instance id if the user named one; without an instance it opens the newest error from any of the service's instances. " +
            "If that trace is no longer on the grid it takes the user to the service's platform instead and returns the trace id, which GetTrace can fetch. " +
            "Use GetServiceInstances first when the user has not said which instance.";

        public override Task<ToolResult> ExecuteAsync(
            OpenInstanceErrorParameters parameters,
            CancellationToken cancellationToken = default)
        {
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline inside the UI-thread callback that sets the result.
            var done = new TaskCompletionSource<ToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Read before the callback. A null parameters object leaves both values null, and the
            // lookup then reports the service as not found.
            string serviceName = parameters?.ServiceName;
            string instanceId = parameters?.InstanceId;

            // The lookup and teleport run through UIThreadRunner because they touch grid controls
            // and transforms. The returned task finishes only when this callback sets a result.
            _uiThread.Execute(() =>
            {
                try
                {
                    var facility = ServiceInstanceLookup.Find(_resolveFacilities(), serviceName);
                    if (facility == null)
                    {
                        // The not-found text comes from ServiceInstanceLookup, using the same
                        // facilities control.
                        done.TrySetResult(ToolResult.Failure(ServiceInstanceLookup.NotFound(_resolveFacilities(), serviceName)));
                        return;
                    }

                    var instances = facility.Instances.Snapshot();
                    // With no instance id, the newest failure across all instances is chosen.
                    // Otherwise the instance is looked up by the given id.
                    var instance = string.IsNullOrWhiteSpace(instanceId)
                        ? ServiceInstancesReport.NewestFailure(instances)
                        : ServiceInstancesReport.Find(instances, instanceId);

                    // The message depends on which lookup ran: no failed instance at all, or no
                    // instance with that id.
                    if (instance == null)
                    {
                        done.TrySetResult(ToolResult.Failure(
                            string.IsNullOrWhiteSpace(instanceId)
                                ? $"No instance of {facility.Tags[0]} has failed since the grid loaded."
                                : $"{facility.Tags[0]} has no instance '{instanceId}'."));
                        return;
                    }

                    // An instance that was found but has no recorded error trace id counts as a
                    // failure result, not a success.
                    if (string.IsNullOrEmpty(instance.LastErrorTraceId))
                    {
                        done.TrySetResult(ToolResult.Failure(
                            $"{instance.InstanceId} of {facility.Tags[0]} has not failed since the grid loaded."));
                        return;
                    }

                    var traceId = instance.LastErrorTraceId;

                    var traceDiagnostics = _resolveTraces();
                    // The trace path is used only when the traces control exists and still holds a
                    // block for this id. Otherwise the code falls through to the platform
                    // fallback.
                    if (traceDiagnostics != null && traceDiagnostics.TryGetTraceBlock(traceId, out var traceBlock))
                    {
                        traceBlock.TeleportToDiagnosticsRalviTor();

                        Debug.Log(
                            "<color=#00FFFF>[Tool] " + Name + "</color> " +
                            facility.Tags[0] + "/" + instance.InstanceId + " trace=" + traceId);

                        done.TrySetResult(ToolResult.Success(
                            "Opening trace " + traceId + ", the newest error from " + instance.InstanceId +
                            " of " + facility.Tags[0] + "."));
                        return;
                    }

                    // The trace has moved on. Standing in the platform is the nearest "where it
                    // lived", and the id is handed back so the reader can still pull the trace.
                    _resolveAvatar()?.Teleport(
                        facility.EntryTeleportTarget != null
                            ? facility.EntryTeleportTarget
                            : facility.transform);

                    // Teleporting to the platform still counts as success. The trace id is
                    // returned in the text so a follow-up GetTrace call can fetch it.
                    done.TrySetResult(ToolResult.Success(
                        "Trace " + traceId + ", the newest error from " + instance.InstanceId + " of " + facility.Tags[0] +
                        ", is no longer on the grid, so the user was taken to " + facility.Tags[0] + "'s platform instead. " +
                        "Use GetTrace with that id to read it."));
                }
                catch (Exception e)
                {
                    // Any exception from the lookups or teleports becomes a failure carrying its
                    // message, so the returned task always completes.
                    done.TrySetResult(ToolResult.Failure(e.Message));
                }
            });

            return done.Task;
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            var typed = parameters as OpenInstanceErrorParameters;
            // Shows "service/instance" when an instance id was given, else just the service name.
            // Parameters of another type give a null target.
            var target = !string.IsNullOrWhiteSpace(typed?.InstanceId)
                ? typed.ServiceName + "/" + typed.InstanceId
                : typed?.ServiceName;

            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Opened the newest error of {target}" : $"Could not open an error of {target}",
                Category = ActionCategory.Navigate,
                Success = result.IsSuccess,
            };
        }
    }
}
