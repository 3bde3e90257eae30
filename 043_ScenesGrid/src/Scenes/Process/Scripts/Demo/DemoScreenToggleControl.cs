/*
 * Turns the demo screen objects on and off from the Demo preference. Awake hides every assigned
 * screen and gives each screen's DemoTableDataProvider its array index. After that, every load or
 * save of the preferences sets each screen's active state to the DemoScreens flag.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scripts.Table;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
    /// <summary>
    ///     Shows the demo screens, inside the unchanged 3D frame, while the Demo preference is on.
    ///     Three screens, fixed indices: 0 = demo-screen-1.csv, 1 = demo-screen-2.csv,
    ///     2 = demo-screen-3.csv. The screens start inactive and each screen's
    ///     DemoTableDataProvider is given its index; active state is the whole switch.
    /// </summary>
    public class DemoScreenToggleControl : StrictMonoBehaviour
    {
        [Tooltip("The demo screens, in file order: element 0 shows demo-screen-1.csv, 1 shows demo-screen-2.csv, 2 shows demo-screen-3.csv. Leave them inactive in the prefab.")]
        public GameObject[] Screens = System.Array.Empty<GameObject>();

        private PreferencesManagerControl _preferences;

        protected override void Awake()
        {
            base.Awake();
            Microsoft.Extensions.Logging.ILogger logger = null;
            // Null slots are skipped without shifting the indices, so Screens[2] still gets index
            // 2 when Screens[1] is empty; the logger is created only when the first warning needs
            // it.
            for (int i = 0; i < Screens.Length; ++i)
            {
                GameObject screen = Screens[i];
                if (screen == null)
                {
                    (logger ?? (logger = this.GetLogger<DemoScreenToggleControl>())).LogWarning($"[DemoScreens] {this.name}: Screens[{i}] is empty.");
                    continue;
                }
                // The screen is deactivated before the provider search, which passes true to
                // include inactive children so that the hidden screen is still searched.
                screen.SetActive(false);
                DemoTableDataProvider provider = screen.GetComponentInChildren<DemoTableDataProvider>(true);
                if (provider == null)
                {
                    (logger ?? (logger = this.GetLogger<DemoScreenToggleControl>()))
                        .LogWarning($"[DemoScreens] {this.name}: Screens[{i}] ({screen.name}) has no DemoTableDataProvider.");
                }
                else
                {
                    provider.ScreenIndex = i;
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            if (_preferences == null) return;
            _preferences.OnLoaded.AddListener(ApplyPreferences);
            _preferences.OnSaved.AddListener(ApplyPreferences);
            // A configuration that was already loaded before this listener was added is applied at
            // once instead of waiting for the next save.
            if (_preferences.Value != null) ApplyPreferences(_preferences.Value);
        }

        protected override void OnDisable()
        {
            if (_preferences != null)
            {
                _preferences.OnLoaded.RemoveListener(ApplyPreferences);
                _preferences.OnSaved.RemoveListener(ApplyPreferences);
            }
            base.OnDisable();
        }

        // Demo mode: every screen shows while the demo_screens preference is on.
        private void ApplyPreferences(PreferencesConfiguration configuration)
        {
            // A null configuration counts as Demo off and hides every screen.
            bool demo = configuration != null && configuration.DemoScreens;
            foreach (GameObject screen in Screens)
            {
                // Only screens whose own active flag differs are switched, so repeated saves with
                // the same setting change nothing.
                if (screen != null && screen.activeSelf != demo) screen.SetActive(demo);
            }
        }
    }
}
