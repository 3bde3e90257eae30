/*
 * Adds a "toggle demo-mode" console command that flips DemoMode in the preferences, saves them,
 * and calls Reload on the single BasicSceneManagerControl.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.SceneManager.Scripts;
using IF.Unity.UI.Console.Scripts;
using McMaster.Extensions.CommandLineUtils;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
namespace ToLibrary.UI.Console.Scripts.Preferences
{
    class ToggleDemoPreferencesConsoleCommand : StrictMonoBehaviour
    {
        public PreferencesManagerControl PreferencesManager;
        protected override void Start()
        {
            var consoleec = gameObject.GetComponent<ConsoleApplicationControl>().Application;
            consoleec.ChildCommand("toggle", cmd =>
            {
                cmd.ChildCommand("demo-mode", dcmd =>
                {
                    dcmd.Description = "Toggles demo mode";
                    dcmd.OnExecute(() =>
                    {
                        PreferencesManager.Value.DemoMode = !PreferencesManager.Value.DemoMode;
                        // Saving comes before Reload, so the flipped value is already stored when
                        // the reload begins.
                        PreferencesManager.Save();
                        // The scene manager is looked up when the command runs, not at Start.
                        this.GetSingleInstanceComponent<BasicSceneManagerControl>().Reload();
                    });
                });
            });
        }
    }
}
