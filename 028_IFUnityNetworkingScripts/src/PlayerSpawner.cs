/*
 * Spawns an avatar under this object each time it is enabled. It instantiates the Avatar prefab as
 * a child, then instantiates the armature variant from the ArmatureProviderControl into the
 * avatar's 3D armature container and hands that armature to the avatar manager. If a preferences
 * manager is found, preference values are applied to the armature when preferences load or save,
 * and at once if they are already available. Disabling removes those listeners and destroys the
 * spawned avatar, so each enable creates a fresh one.
 */
using IF.Unity.Avatar.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.Networking.Scripts
{
    /// <summary>
    /// Represents the player spawner behaviour.
    /// </summary>
    public class PlayerSpawner : StrictMonoBehaviour
    {
        #region Public Fields

        public bool Is3DInteractive = true;

        public bool IsXrInteractive = true;

        /// <summary>
        /// The prefab to instantiate for the avatar.
        /// </summary>
        public GameObject Avatar;

        #endregion

        #region MonoBehaviour Lifetime Methods

        #region MonoBehaviour

        /// <inheritdoc />
        protected override void OnEnable()
        {
            base.OnEnable();

            // The provider is looked up before spawning because the armature prefab comes from its
            // CurrentAvatarVariant.
            _armatureProvider = this.GetSingleInstanceComponent<ArmatureProviderControl>(true, true);

            _instance = Instantiate(Avatar, gameObject.transform.position, gameObject.transform.rotation, gameObject.transform);

            var avatar = _instance.GetComponent<AvatarManagerControl>();

            var container = avatar.ThreeDArmatureContainer;

            // The armature is parented to the container, so it moves with the avatar instance and
            // is destroyed with it.
            var threeDArmature = Instantiate(
                _armatureProvider.CurrentAvatarVariant,
                container.transform.position,
                container.transform.rotation,
                container.transform
            );

            _threeDArmature = threeDArmature.GetComponent<ThreeDArmatureControl>();

            _threeDArmature.SetInteractive(Is3DInteractive);

            avatar.ThreeDArmature = threeDArmature;
            avatar.Invalidate();
            // This result may be null, which the check below handles. Without a preferences
            // manager, no preferences are applied.
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(false, false);

            if (_preferences != null)
            {
                _preferences.OnLoaded.AddListener(ApplyPreferences);
                _preferences.OnSaved.AddListener(ApplyPreferences);

                // Value can still be null before loading; in that case the OnLoaded listener
                // applies the preferences later.
                if (_preferences.Value != null)
                {
                    ApplyPreferences(_preferences.Value);
                }
            }
        }

        /// <inheritdoc />
        protected override void OnDisable()
        {
            if (_preferences != null)
            {
                _preferences.OnLoaded.RemoveListener(ApplyPreferences);
                _preferences.OnSaved.RemoveListener(ApplyPreferences);
            }

            // The next OnEnable spawns a new avatar, so this one goes with the disable.
            if (_instance != null)
            {
                Destroy(_instance);
                _instance = null;
            }

            base.OnDisable();
        }

        /// <summary>
        /// Applies the preferences to the spawned avatar.
        /// </summary>
        /// <param name="configuration">The current preferences configuration.</param>
        private void ApplyPreferences(PreferencesConfiguration configuration)
        {
            // This skips a null configuration and also the case where no armature has been spawned
            // yet.
            if (configuration != null && _threeDArmature != null)
            {
                _threeDArmature.ArrivalDiagnosticsEnabled = configuration.ArrivalDiagnostics;
            }
        }

        /// <inheritdoc />
        protected override void OnDestroy()
        {
            // This handles destruction while still enabled. After OnDisable, _instance is already
            // null, so nothing is destroyed twice.
            if (_instance != null)
                Destroy(_instance);

            base.OnDestroy();
        }

        #endregion

        #endregion

        #region Private Fields

        private GameObject _instance;

        private ArmatureProviderControl _armatureProvider;

        private ThreeDArmatureControl _threeDArmature;

        private PreferencesManagerControl _preferences;

        #endregion
    }
}
