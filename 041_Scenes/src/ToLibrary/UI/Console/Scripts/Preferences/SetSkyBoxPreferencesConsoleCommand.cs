/*
 * Adds a "set skybox" console command that picks RenderSettings.skybox from Materials by index and
 * saves the index. At Start it applies the stored index so the saved skybox comes back on load.
 */
using System;
using System.Collections.Generic;
using IF.Unity.UI.Console.Scripts;
using McMaster.Extensions.CommandLineUtils;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
namespace ToLibrary.UI.Console.Scripts.Preferences
{
    class SetSkyBoxPreferencesConsoleCommand : MonoBehaviour
    {
        public List<Material> Materials;
        public PreferencesManagerControl PreferencesManager;
        void Start()
        {
            var consoleec = gameObject.GetComponent<ConsoleApplicationControl>().Application;
            consoleec.ChildCommand("set", cmd =>
            {
                cmd.ChildCommand("skybox", ssbcmd =>
                {
                    // The upper bound in the help text is fixed from Materials.Count when the
                    // command is registered.
                    var booleanString = ssbcmd.Argument("[index]", $"Skybox index (0-{Materials.Count -1})").IsRequired();
                    ssbcmd.Description = "Sets the skybox to a different material";
                    ssbcmd.OnExecute(() =>
                    {
                        // Non-numeric or out-of-range input falls back to index 0: "9" with three
                        // materials selects the first.
                        if (!int.TryParse(booleanString.Value, out var v) || v < 0 || v >= Materials.Count)
                        {
                            v = 0;
                        }
                        PreferencesManager.Value.SkyBox = v;
                        RenderSettings.skybox = Materials[v];
                        PreferencesManager.Save();
                        ssbcmd.Out.WriteLine("Skybox set");
                    });
                });
            });
            // Runs after registration, so the command exists even if this lookup throws; the error
            // is logged and then rethrown.
            try
            {
                RenderSettings.skybox = Materials[PreferencesManager.Value.SkyBox];
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to set skybox: {e}");
                throw;
            }
        }
    }
}
