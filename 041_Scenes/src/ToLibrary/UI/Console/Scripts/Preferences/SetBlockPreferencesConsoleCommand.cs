/*
 * Registers two console commands under "set" that change block preferences: "sticky-error-blocks"
 * takes true or false, and "min-stack-duration" takes whole seconds. Each handler writes the
 * parsed value into PreferencesManager.Value, calls Save, then prints a confirmation. An assigned
 * PreferencesManager is needed.
 */
using System;
using IF.Unity.UI.Console.Scripts;
using McMaster.Extensions.CommandLineUtils;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
namespace ToLibrary.UI.Console.Scripts.Preferences
{
    class SetBlockPreferencesConsoleCommand : MonoBehaviour
    {
        public PreferencesManagerControl PreferencesManager;
        void Start()
        {
            // Requires a ConsoleApplicationControl on this same GameObject.
            var consoleec = gameObject.GetComponent<ConsoleApplicationControl>().Application;
            consoleec.ChildCommand("set", cmd =>
            {
                cmd.ChildCommand("sticky-error-blocks", sebcmd =>
                {
                    // IsRequired lets the parser reject the command when the argument is missing,
                    // before OnExecute runs.
                    var booleanString = sebcmd.Argument("[true/false]", "Whether errored blocks stick").IsRequired();
                    sebcmd.Description = "Sets whether blocks will stick to the grid when they are errored out.";
                    sebcmd.OnExecute(() =>
                    {
                        // bool.TryParse ignores case, so "True" works; anything else, such as
                        // "yes", stores false.
                        if (!bool.TryParse(booleanString.Value, out var v))
                        {
                            v = false;
                        }
                        PreferencesManager.Value.StickyErrorBlocks = v;
                        PreferencesManager.Save();
                        sebcmd.Out.WriteLine(v
                            ? "Error blocks will stick to the grid."
                            : "Error blocks will not stick to the grid.");
                    });
                });
                cmd.ChildCommand("min-stack-duration", msdscmd =>
                {
                    var durationString = msdscmd.Argument("[duration]", "Minimum duration in seconds").IsRequired();
                    msdscmd.Description = "Sets the minimum duration that blocks will remain on the grid in seconds";
                    msdscmd.OnExecute(() =>
                    {
                        // Any integer is stored as given, zero and negatives included; text such
                        // as "ten" or "2.5" stores 10.
                        if (!int.TryParse(durationString.Value, out var v))
                        {
                            v = 10; // default
                        }
                        PreferencesManager.Value.MinimumStackDurationSeconds = v;
                        PreferencesManager.Save();
                        msdscmd.Out.WriteLine($"Minimum duration for blocks on the grid set to {v} seconds.");
                    });
                });
            });
        }
    }
}
