/*
 * Changes one preference that the model names by key, on the Unity UI thread, and then saves it.
 * ExecuteAsync queues the work and returns a task that is settled by that work or by a
 * cancellation, whichever comes first. On the UI thread the control is resolved and the registry
 * sources are bound. The gateway then checks the key and the coming-soon and writable flags, turns
 * an option label into its value, and writes it. Save on the control follows only an accepted
 * write, and the gateway's message becomes the result in either case.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.Assistant.Tools
{
    /// <summary>Parameters for <see cref="SetPreferenceTool"/>.</summary>
    public class SetPreferenceParameters
    {
        /// <summary>
        /// The gateway trims this before lookup, and a blank or null key is refused with the list
        /// of keys that may be changed.
        /// </summary>
        [Required]
        [Description("The preference key exactly as GetPreferences reports it, e.g. 'display.chatScale' or 'world.stickyErrorBlocks'. Call GetPreferences first if unsure; keys are not guessable.")]
        public string Key { get; set; }

        /// <summary>
        /// Handed to the gateway as text. It is first matched against option labels, ignoring case
        /// and surrounding spaces, and otherwise passed to the accessor as given.
        /// </summary>
        [Required]
        [Description("The new value. For a toggle use 'true' or 'false'. For a number use digits, e.g. '1.6'. For a choice use the option label GetPreferences lists, e.g. 'Minimum' or 'Windowed'. Out-of-range numbers are clamped to the allowed range rather than refused.")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Changes one setting the user has said the assistant may change.
    /// </summary>
    [Description("Changes one application setting to a new value, for settings the user has allowed the assistant to change. Use AFTER GetPreferences, which reports the exact key and whether the setting is writable. Returns what was actually stored, which may differ from what was asked for when a number is clamped to its allowed range.")]
    public sealed class SetPreferenceTool : ToolBase<SetPreferenceParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly Func<PreferencesManagerControl> _resolvePreferences;
        private readonly PreferenceToolGateway _gateway;
        private readonly Threading.Tasks.Scripts.UIThreadRunner _uiThread;
        private readonly PreferenceSourceBinder _binder = new PreferenceSourceBinder();

        public SetPreferenceTool(Func<PreferencesManagerControl> resolvePreferences,
            Threading.Tasks.Scripts.UIThreadRunner uiThread, PreferenceToolGateway gateway = null)
        {
            _resolvePreferences = resolvePreferences ?? throw new ArgumentNullException(nameof(resolvePreferences));
            _uiThread           = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
            // The default builds a separate gateway and registry, so GetPreferencesTool only shows
            // the same registry when one gateway is passed to both.
            _gateway            = gateway ?? new PreferenceToolGateway();
        }

        public override string Name => "SetPreference";

        public override string Description =>
            "Changes one application setting. Call GetPreferences first to get the exact key and see " +
            "whether the setting is writable — most are not, and guessing a key fails. Numbers outside " +
            "the allowed range are clamped, not refused, and the reply says what was actually stored. " +
            "Changes apply immediately and are saved. This does not change anything on the server or " +
            "any real service.";

        public override Task<ToolResult> ExecuteAsync(SetPreferenceParameters parameters, CancellationToken cancellationToken = default)
        {
            // TrySetResult lets only the first of the cancellation callback and the UI-thread work
            // decide the result; later calls are ignored.
            var done = new TaskCompletionSource<ToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (_uiThread == null)
            {
                return Task.FromResult(ToolResult.Failure("The client is between scenes, so I cannot change a setting just now."));
            }

            if (cancellationToken.CanBeCanceled)
            {
                // Cancellation settles the task with this failure but does not stop the queued
                // lambda, which does not check the token.
                cancellationToken.Register(() =>
                {
                    done.TrySetResult(ToolResult.Failure("Changing the setting was cancelled before it could run."));
                });
            }

            _uiThread.Execute(() =>
            {
                try
                {
                    var scene = _resolvePreferences();
                    // Both a null control and a control with a null Value count as not loaded.
                    if (scene?.Value == null)
                    {
                        done.TrySetResult(ToolResult.Failure("The settings have not loaded yet, so I cannot change them."));
                        return;
                    }

                    // Bound before writing, the same way the read tool does it, with no warnings
                    // for keys that match nothing.
                    _binder.Bind(_gateway.Registry, warnOnUnmatched: false);

                    // Null parameters give a null key and value, and the gateway then refuses with
                    // "No preference named" followed by the writable keys. For example, a Value of
                    // " windowed " matches the label "Windowed", that option's value is written,
                    // and the message reads "<Label> is now Windowed."
                    var outcome = _gateway.Write(scene.Value, parameters?.Key, parameters?.Value);

                    if (!outcome.Accepted)
                    {
                        // Refusals are logged with the gateway's reason, which may list the
                        // writable keys or a dropdown's choices.
                        Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> refused {parameters?.Key}='{parameters?.Value}': {outcome.Message}");
                        done.TrySetResult(ToolResult.Failure(outcome.Message));
                        return;
                    }

                    // A failure while saving is reported, not hidden.
                    try
                    {
                        // Reached only after the gateway has accepted the value and stored it in
                        // the configuration.
                        scene.Save();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Tool] {Name} stored {parameters?.Key} but something failed while applying it: {ex.Message}");
                        // The value is already in the configuration, so this still counts as a
                        // success, with a note that it may not apply until a restart.
                        done.TrySetResult(ToolResult.Success(outcome.Message + " Something went wrong applying it, so it may not take effect until the client restarts."));
                        return;
                    }

                    // Logs the asked value against the stored result. The two differ when the
                    // accessor clamped a number or when a label was shown for an option's value.
                    Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> {parameters?.Key}: asked '{parameters?.Value}' -> {outcome.Message}");
                    done.TrySetResult(ToolResult.Success(outcome.Message));
                }
                catch (Exception ex)
                {
                    // Any exception outside the Save step becomes a failure carrying only its
                    // message.
                    done.TrySetResult(ToolResult.Failure(ex.Message));
                }
            });

            return done.Task;
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Parameters of another type, or null, give a null key, and the wording falls back to
            // "a setting".
            var key = (parameters as SetPreferenceParameters)?.Key;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Changing {key ?? "a setting"}" : $"Failed to change {key ?? "a setting"}",
                Category    = ActionCategory.SystemInfo,
                Success     = result.IsSuccess
            };
        }
    }
}
