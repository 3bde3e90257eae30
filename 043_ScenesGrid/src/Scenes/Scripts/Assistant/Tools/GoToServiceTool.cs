/*
 * Assistant tool that teleports the user's avatar to the platform of a named service or
 * dependency. Matching uses FindNode's scored name ranking, not Find, so uninstrumented nodes such
 * as databases can be targets. Checks run in a fixed order: map, then node, then avatar. Each
 * missing piece ends with its own failure message before anything moves. All of it runs on the UI
 * thread through a task that the queued callback completes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [System.ComponentModel.Description("Takes the user to a service's or dependency's platform on the grid. Use this for 'Send me to [service]', 'Take me to [service]' or 'Go to [service]'.")]
    public sealed class GoToServiceTool
        : ToolBase<GoToServiceParameters>
        , IToolWithActionSummary
    {
        private readonly Func<ServiceDiagnosticsManagerControl> _resolveFacilities;
        /// <summary>
        /// Resolved only after a node has been found, so a missing avatar is reported only when the
        /// destination exists.
        /// </summary>
        private readonly Func<AvatarManagerControl>             _resolveAvatar;
        private readonly UIThreadRunner                      _uiThread;

        public GoToServiceTool(
            Func<ServiceDiagnosticsManagerControl> resolveFacilities,
            Func<AvatarManagerControl>             resolveAvatar,
            UIThreadRunner                      uiThread)
        {
            _resolveFacilities = resolveFacilities ?? throw new ArgumentNullException(nameof(resolveFacilities));
            _resolveAvatar     = resolveAvatar ?? throw new ArgumentNullException(nameof(resolveAvatar));
            _uiThread          = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
        }

        public override string Name => "GoToService";

        public override string Description =>
            "Takes the user to a service's or dependency's platform on the grid. Use this for 'Send me to [service]', "
            + "'Take me to [service]' or 'Go to [service]'.";

        public override Task<ToolResult> ExecuteAsync(
            GoToServiceParameters parameters,
            CancellationToken       cancellationToken = default)
        {
            // RunContinuationsAsynchronously keeps continuations from running inline on the UI
            // thread when the result is set.
            var done        = new TaskCompletionSource<ToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var serviceName = parameters?.ServiceName;

            _uiThread.Execute(() =>
            {
                try
                {
                    var manager = _resolveFacilities();
                    if (manager == null)
                    {
                        done.TrySetResult(ToolResult.Failure("There is no service map in the scene the user is looking at."));
                        return;
                    }

                    // FindNode returns only facilities with at least one tag, so Tags[0] below
                    // always has an element.
                    var facility = ServiceInstanceLookup.FindNode(manager, serviceName);
                    if (facility == null)
                    {
                        // Uses the same not-found message as the instances tool, which lists the
                        // tagged nodes currently on the map.
                        done.TrySetResult(ToolResult.Failure(ServiceInstanceLookup.NotFound(manager, serviceName)));
                        return;
                    }

                    var avatar = _resolveAvatar();
                    if (avatar == null)
                    {
                        done.TrySetResult(ToolResult.Failure("The user's avatar is not in this scene, so they cannot be moved."));
                        return;
                    }

                    // When the facility has no entry target, the avatar goes to the facility's own
                    // transform.
                    avatar.Teleport(facility.EntryTeleportTarget != null
                        ? facility.EntryTeleportTarget
                        : facility.transform);
                    Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> {facility.Tags[0]}");
                    // The reply uses the matched node's first tag, which may differ from the name
                    // that was asked for when the match was partial.
                    done.TrySetResult(ToolResult.Success($"The user is now on {facility.Tags[0]}'s platform."));
                }
                catch (Exception ex)
                {
                    // Exceptions, including any thrown by the teleport, become a failed result
                    // rather than a faulted task.
                    done.TrySetResult(ToolResult.Failure(ex.Message));
                }
            });

            return done.Task;
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The summary quotes the requested name, not the matched tag; it is null when the
            // parameters are not of this type.
            var name = (parameters as GoToServiceParameters)?.ServiceName;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Went to {name}" : $"Could not go to {name}",
                Category    = ActionCategory.Navigate,
                Success     = result.IsSuccess
            };
        }
    }
}
