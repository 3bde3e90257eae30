using IF.Unity.IO.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts
{
    /// <summary>
    ///     System dedicated to reading and writing sensitive info that
    ///     shouldn't be committed, like user credentials.
    /// </summary>
    public class PreferencesManagerControl : EncryptedFileControl<PreferencesConfiguration>
    {
        /// <summary>
        ///     Reports whether the preferences are configured.
        /// </summary>
        [HideInInspector]
        public bool IsConfigured => Value != null;

        /// <summary>
        ///     Name of the preferences file that will be encrypted and decrypted at runtime.
        /// </summary>
        protected override string FileName => "preferences.json";

        protected override void Start()
        {
            // The base start runs first so Save writes the loaded or default values rather than
            // overwriting them before they are read.
            base.Start();

            //See https://docs.unity3d.com/ScriptReference/MonoBehaviour-Awake.html
            Save(); //  Make sure the file exists.
        }
    }
}
