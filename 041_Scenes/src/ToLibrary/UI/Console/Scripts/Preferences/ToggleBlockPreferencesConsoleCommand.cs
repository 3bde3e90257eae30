/*
 * Registers "toggle trace-blocks-visible" and "toggle log-blocks-visible" console commands. Each
 * flips one boolean in PreferencesManager.Value, saves the preferences and prints the new state.
 * Neither takes arguments, so running one twice restores the original value. Needs a
 * ConsoleApplicationControl on the same GameObject.
 */
using IF.Unity.UI.Console.Scripts;
using McMaster.Extensions.CommandLineUtils;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
namespace ToLibrary.UI.Console.Scripts.Preferences
{
    class ToggleBlockPreferencesConsoleCommand : MonoBehaviour
    {
        public PreferencesManagerControl PreferencesManager;
        void Start()
        {
            var consoleec = gameObject.GetComponent<ConsoleApplicationControl>().Application;
            consoleec.ChildCommand("toggle", cmd =>
            {
                cmd.ChildCommand("trace-blocks-visible", tbvcmd =>
                {
                    tbvcmd.Description = "Toggles trace blocks visibility";
                    tbvcmd.OnExecute(() =>
                    {
                        PreferencesManager.Value.TraceBlocksVisible = !PreferencesManager.Value.TraceBlocksVisible;
                        // Save runs on every toggle; there is no separate step to store the
                        // change.
                        PreferencesManager.Save();
                        // The flag is read after the flip, so the message reports the new state.
                        tbvcmd.Out.WriteLine(PreferencesManager.Value.TraceBlocksVisible
                        ? "Trace blocks will be visible on the grid."
                        : "Trace blocks will not be visible on the grid.");
                    });
                });
                cmd.ChildCommand("log-blocks-visible", lbvcmd =>
                {
                    lbvcmd.Description = "Toggles log blocks visibility";
                    lbvcmd.OnExecute(() =>
                    {
                        PreferencesManager.Value.LogBlocksVisible = !PreferencesManager.Value.LogBlocksVisible;
                        PreferencesManager.Save();
                        // Here too the message is built from the value after the flip.
                        lbvcmd.Out.WriteLine(PreferencesManager.Value.LogBlocksVisible
                        ? "Log blocks will be visible on the grid."
                        : "Log blocks will not be visible on the grid.");
                    });
                });
            });
        }
    }
}
