/*
 * Offers a list of HDRI skies as preference options and applies the chosen sky, plus a drift
 * speed, to the HDRI Sky override on one target volume. The stored preference is an index into
 * Skies. OnEnable finds the preferences manager, subscribes Apply to its load and save events, and
 * applies any value that is already present. OnDisable removes both subscriptions. Apply returns
 * without changes whenever a required piece is missing.
 */
using System;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace IF.Unity.Environment.Scripts
{
    public class SkyboxPreferenceControl : StrictMonoBehaviour, IPreferenceOptionsSource
    {
        [Serializable]
        public class Sky
        {
            [Tooltip("What the user sees in the dropdown.")]
            public string Name;

            [Tooltip("The HDRI cubemap. The .hdr files from the skybox pack, not the materials.")]
            public Cubemap Texture;
        }

        [Tooltip("The volume whose sky this drives. Several volumes may carry an HDRI Sky override; this is the one that decides.")]
        public Volume TargetVolume;

        [Tooltip("The skies on offer, in the order they should appear.")]
        public Sky[] Skies = Array.Empty<Sky>();

        private PreferencesManagerControl _preferences;

        public string Key => "effects.skybox";

        public IReadOnlyList<PreferenceOption> Options()
        {
            var options = new List<PreferenceOption>();
            // The option value is the array index i, so reordering Skies changes which sky a saved
            // preference selects.
            for (var i = 0; i < Skies.Length; ++ i)
            {
                // Entries without a texture are skipped but keep their index: with textures at 0
                // and 2 only, the options carry values 0 and 2.
                if (Skies[i]?.Texture == null)
                {
                    continue;
                }

                options.Add(new PreferenceOption(
                    i,
                    string.IsNullOrWhiteSpace(Skies[i].Name) ? Skies[i].Texture.name : Skies[i].Name));
            }

            return options;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(false, false);
            if (_preferences == null)
            {
                // Without a preferences manager, nothing is subscribed and the sky is never
                // driven.
                return;
            }

            _preferences.OnLoaded.AddListener(Apply);
            _preferences.OnSaved.AddListener(Apply);
            // Covers preferences that were loaded before this component subscribed.
            if (_preferences.Value != null)
            {
                Apply(_preferences.Value);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (_preferences == null)
            {
                return;
            }

            _preferences.OnLoaded.RemoveListener(Apply);
            _preferences.OnSaved.RemoveListener(Apply);
        }

        private void Apply(PreferencesConfiguration configuration)
        {
            if (configuration == null || TargetVolume == null)
            {
                return;
            }

            var index = configuration.SkyBox;
            if (index < 0 || index >= Skies.Length || Skies[index]?.Texture == null)
            {
                // An invalid index returns before ApplyDrift, so the drift is left untouched as
                // well.
                return;
            }

            var profile = TargetVolume.profile;
            if (profile == null || !profile.TryGet(out HDRISky sky))
            {
                return;
            }

            // Drift runs before the texture comparison, so a speed change takes effect even when
            // the sky is unchanged.
            ApplyDrift(sky, configuration.SkyDistortionSpeed);

            if (sky.hdriSky.value == Skies[index].Texture)
            {
                return;
            }

            sky.hdriSky.Override(Skies[index].Texture);
        }

        private static void ApplyDrift(HDRISky sky, float speed)
        {
            // A zero or negative speed turns distortion off instead of scrolling.
            if (speed <= 0)
            {
                sky.distortionMode.Override(HDRISky.DistortionMode.None);
                return;
            }

            sky.distortionMode.Override(HDRISky.DistortionMode.Procedural);
            var current = sky.scrollSpeed.value;
            // Skips the override when the custom speed already matches within float tolerance.
            if (current.mode == WindParameter.WindOverrideMode.Custom &&
                Mathf.Approximately(current.customValue, speed))
            {
                return;
            }

            sky.scrollSpeed.Override(new WindParameter.WindParamaterValue
                                         { mode = WindParameter.WindOverrideMode.Custom, customValue = speed });
        }
    }
}
