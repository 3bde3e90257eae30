/*
 * Holds the parameter shapes for several assistant tools, a shared facility lookup, and the tool
 * that lists one service's instances. ServiceInstanceLookup walks the map's FacilitiesSnapshot for
 * GenericFacilityControl components. Find returns the first match that
 * ServiceInstancesReport.IsService accepts. FindNode ranks tag names by NameMatch score. NotFound
 * builds a failure message from the nodes that are present. GetServiceInstancesTool runs Find on
 * the UI thread, then formats the matched facility's roster snapshot, roster description and
 * unattributed span count into the reply.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.Unity.Threading.Tasks.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    public class GetServiceInstancesParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description("The service's name as it appears on its platform, for example 'orders'.")]
        public string ServiceName { get; set; }
    }

    public class OpenInstanceErrorParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description("The service's name as it appears on its platform, for example 'orders'.")]
        public string ServiceName { get; set; }

        /// <summary>
        /// Optional, unlike ServiceName, which is marked Required.
        /// </summary>
        [System.ComponentModel.Description("The instance (service.instance.id) whose newest error to open. Leave empty to open the newest error from any of the service's instances.")]
        public string InstanceId { get; set; }
    }

    public class GoToServiceParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description("The name on the platform to go to, for example 'orders' or 'postgresql'.")]
        public string ServiceName { get; set; }
    }

    internal static class ServiceInstanceLookup
    {
        /// <summary>
        /// The first acceptable facility in snapshot order wins, so when several facilities match,
        /// the map's ordering decides which one is used.
        /// </summary>
        public static GenericFacilityControl Find(ServiceDiagnosticsManagerControl manager, string serviceName)
        {
            if (manager == null) return null;
            return manager.FacilitiesSnapshot()
                          .Where(go => go != null)
                          .Select(go => go.GetComponent<GenericFacilityControl>())
                          .Where(f => f != null && ServiceInstancesReport.IsService(f.IsInstrumented, f.Tags, serviceName))
                          .FirstOrDefault();
        }

        /// <summary>
        /// Only names with a positive NameMatch score qualify, and the highest score wins. On a
        /// tie, instrumented nodes come first, because true sorts above false when descending.
        /// Remaining ties keep snapshot order, since LINQ ordering is stable.
        /// </summary>
        public static GenericFacilityControl FindNode(ServiceDiagnosticsManagerControl manager, string name)
        {
            if (manager == null) return null;
            return manager.FacilitiesSnapshot()
                          .Where(go => go != null)
                          .Select(go => go.GetComponent<GenericFacilityControl>())
                          .Where(f => f != null && f.Tags is { Length: > 0 } && ServiceInstancesReport.NameMatch(f.Tags[0], name) > 0)
                          .OrderByDescending(f => ServiceInstancesReport.NameMatch(f.Tags[0], name))
                          .ThenByDescending(f => f.IsInstrumented)
                          .FirstOrDefault();
        }

        /// <summary>
        /// With a null manager, null is passed as the node list. Otherwise the query is lazy and
        /// runs only when the report enumerates it, so it sees the map at that moment.
        /// </summary>
        public static string NotFound(ServiceDiagnosticsManagerControl manager, string serviceName)
        {
            // Only tagged facilities are listed, each paired with its first tag as its name.
            var nodes = manager?.FacilitiesSnapshot()
                                .Where(go => go != null)
                                .Select(go => go.GetComponent<GenericFacilityControl>())
                                .Where(f => f != null && f.Tags is { Length: > 0 })
                                .Select(f => (IsInstrumented: f.IsInstrumented, Name: f.Tags[0]));
            return ServiceInstancesReport.NotFound(serviceName, nodes);
        }
    }

    [System.ComponentModel.Description("Lists a service's instances (replicas, service.instance.id): which are active, their span and error counts, and the trace of each one's newest error. Hosts, servers, machines and pods are instances: use this for 'Which hosts are throwing these errors?' or 'Is it all of my hosts or just one or two?'.")]
    public sealed class GetServiceInstancesTool
        : ToolBase<GetServiceInstancesParameters>
        , IToolWithActionSummary
    {
        /// <summary>
        /// Resolved on the UI thread at execution time, so the lookup runs against the current
        /// scene.
        /// </summary>
        private readonly Func<ServiceDiagnosticsManagerControl> _resolveFacilities;
        private readonly UIThreadRunner                      _uiThread;

        public GetServiceInstancesTool(
            Func<ServiceDiagnosticsManagerControl> resolveFacilities,
            UIThreadRunner                      uiThread)
        {
            _resolveFacilities = resolveFacilities ?? throw new ArgumentNullException(nameof(resolveFacilities));
            _uiThread          = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
        }

        public override string Name => "GetServiceInstances";

        public override string Description =>
            "Lists the instances (replicas, pods) of one service on the grid the user is looking at: which are "
            + "active and which went quiet, when each was last seen, its span and error counts, and the trace id "
            + "of each instance's newest error. Use it when the user asks how many instances or pods a service has, "
            + "which one is failing, or whether the errors come from one replica. Hosts, servers and machines are "
            + "instances too: use it for 'Which hosts are throwing these errors?' or 'Is it all of my hosts or "
            + "just one or two?'. Counts cover what this client has seen since the grid loaded, not the service's "
            + "whole history.";

        public override Task<ToolResult> ExecuteAsync(
            GetServiceInstancesParameters parameters,
            CancellationToken             cancellationToken = default)
        {
            // RunContinuationsAsynchronously stops the awaiting code from running inline on the UI
            // thread when the callback sets the result.
            var done        = new TaskCompletionSource<ToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The name is read before queuing, so a null parameters object becomes a null name
            // that reaches the lookup and the not-found message.
            var serviceName = parameters?.ServiceName;

            _uiThread.Execute(() =>
            {
                try
                {
                    var manager = _resolveFacilities();
                    // This check comes before the lookup because Find and NotFound would otherwise
                    // work from an empty result rather than report a missing map.
                    if (manager == null)
                    {
                        done.TrySetResult(ToolResult.Failure("There is no service map in the scene the user is looking at."));
                        return;
                    }

                    var facility = ServiceInstanceLookup.Find(manager, serviceName);
                    if (facility == null)
                    {
                        // Lists what is on the map, so the assistant can offer close names instead
                        // of a bare failure.
                        done.TrySetResult(ToolResult.Failure(ServiceInstanceLookup.NotFound(manager, serviceName)));
                        return;
                    }

                    // The first tag becomes the display name in the report, along with the
                    // roster's snapshot, description and unattributed span count.
                    var roster = facility.Instances;
                    done.TrySetResult(ToolResult.Success(ServiceInstancesReport.Format(
                        facility.Tags[0], roster.Snapshot(), roster.Describe(), roster.UnattributedSpans)));
                }
                catch (Exception ex)
                {
                    // Exceptions become a failed result carrying the message, so the returned task
                    // completes instead of faulting.
                    done.TrySetResult(ToolResult.Failure(ex.Message));
                }
            });

            return done.Task;
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // If the parameters are not of this type, the name is null and the description simply
            // has nothing after "of".
            var name = (parameters as GetServiceInstancesParameters)?.ServiceName;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Listed the instances of {name}" : $"Could not list the instances of {name}",
                Category    = ActionCategory.Navigate,
                Success     = result.IsSuccess
            };
        }
    }
}
