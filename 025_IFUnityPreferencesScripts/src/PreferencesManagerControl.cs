/*
 * Keeps the PreferencesConfiguration in preferences.json through its encrypted-file base class,
 * saving once right after the base Start, and reports configured once Value is non-null.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using UnityEngine;

namespace IF.Unity.Preferences.Scripts
{
    [RequireComponent(typeof(EnginePreferencesControl))]
    public class PreferencesManagerControl : EncryptedFileControl<PreferencesConfiguration>
    {
        [HideInInspector]
        public bool IsConfigured => Value != null;

        protected override string FileName => "preferences.json";

        protected override void Start()
        {
            base.Start();
            // Force a save call immediately to initialise it
            Save();
        }
    }
}
