/*
 * Reads every registered preference with its current value on the Unity UI thread and gives them
 * back as JSON. ExecuteAsync queues the work on the UI-thread runner and returns a task that is
 * settled later, by that work or by cancellation, whichever comes first. On the UI thread the
 * preferences control is resolved, the registry's sources are bound, and the gateway turns the
 * loaded configuration into a list of views. Because the tool implements IUntrustedOutput,
 * UntrustedToolOutput.Mark returns it unwrapped.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.Assistant.Tools
{
    /// <summary>
    /// Lists the client's own settings and what each is currently set to.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The keys are not guessable, so the model has to read the registry before it can set anything.
    /// </para>
    /// <para>
    /// This is the client's own settings. It says nothing about APM telemetry and it is not
    /// the server's configuration.
    /// </para>
    /// </remarks>
    [Description("Lists the user's application settings and what each is currently set to. Use this before answering any question about a setting, and before SetPreference — it reports the exact keys, which are not guessable. Returns every setting, including the ones the assistant may not change.")]
    public sealed class GetPreferencesTool : ToolBase<EmptyParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        /// <summary>
        /// Called afresh on the UI thread at each execution, so the control current at that moment
        /// is the one read.
        /// </summary>
        private readonly Func<PreferencesManagerControl> _resolvePreferences;
        private readonly PreferenceToolGateway _gateway;
        private readonly Threading.Tasks.Scripts.UIThreadRunner _uiThread;
        private readonly PreferenceSourceBinder _binder = new PreferenceSourceBinder();

        public GetPreferencesTool(Func<PreferencesManagerControl> resolvePreferences,
            Threading.Tasks.Scripts.UIThreadRunner uiThread, PreferenceToolGateway gateway = null)
        {
            _resolvePreferences = resolvePreferences ?? throw new ArgumentNullException(nameof(resolvePreferences));
            _uiThread           = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
            // Without a gateway passed in, this tool builds its own, and with it its own registry;
            // SetPreferenceTool reads and writes the same registry only if one gateway is passed
            // to both.
            _gateway            = gateway ?? new PreferenceToolGateway();
        }

        public override string Name => "GetPreferences";

        public override string Description =>
            "Lists every application setting with its current value, the choices where it has them, " +
            "and whether it is one you may change. Use it when the user asks what a setting is, what " +
            "their options are, or before changing anything with SetPreference — the keys are not " +
            "guessable. These are this application's own settings; they are not APM telemetry and " +
            "not anything on the server.";

        public override Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
            // UI-thread callback or the cancellation callback that settles the task.
            var done = new TaskCompletionSource<ToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (_uiThread == null)
            {
                return Task.FromResult(ToolResult.Failure("The client is between scenes, so I cannot reach the settings just now."));
            }

            if (cancellationToken.CanBeCanceled)
            {
                // Cancellation settles the task with this failure. The queued lambda does not
                // check the token, so if it runs afterwards, its TrySetResult is ignored.
                cancellationToken.Register(() =>
                {
                    done.TrySetResult(ToolResult.Failure("Reading the settings was cancelled before it could run."));
                });
            }

            _uiThread.Execute(() =>
            {
                try
                {
                    var scene = _resolvePreferences();
                    // A null control and a control whose Value is null both count as not loaded.
                    if (scene?.Value == null)
                    {
                        done.TrySetResult(ToolResult.Failure("The settings have not loaded yet, so I cannot read them."));
                        return;
                    }

                    // The registry is bound before reading so that descriptors with a Source
                    // report their live value, without warning of unmatched keys on every read.
                    _binder.Bind(_gateway.Registry, warnOnUnmatched: false);

                    // The gateway returns the views ordered by key with ordinal comparison, so the
                    // listing comes out in the same order on every call.
                    var settings = _gateway.Read(scene.Value);
                    // Default System.Text.Json options, so the view properties keep their C# names
                    // such as Key, Value and Writable.
                    done.TrySetResult(ToolResult.Success(JsonSerializer.Serialize(settings)));
                }
                catch (Exception ex)
                {
                    // Any exception from resolving, binding or reading becomes a failure carrying
                    // only its message.
                    done.TrySetResult(ToolResult.Failure(ex.Message));
                }
            });

            return done.Task;
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The parameters are not used here, since this tool takes none.
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Reading the settings" : "Failed to read the settings",
                Category    = ActionCategory.GeneralRequest,
                Success     = result.IsSuccess
            };
        }
    }
}
