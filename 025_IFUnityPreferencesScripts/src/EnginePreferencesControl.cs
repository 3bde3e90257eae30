using UnityEngine;

namespace IF.Unity.Preferences.Scripts
{
	using Engine.Scripts;

	/// <summary>
	/// Applies the stored quality level, full-screen mode and vertical sync whenever preferences
	/// load or save, and fills in the engine's current values on first run.
	/// </summary>
	public class EnginePreferencesControl : StrictMonoBehaviour
	{
		private PreferencesManagerControl _preferences;
		/// <summary>
		/// Guards against re-entry while AdoptAndApply saves, since that save raises OnSaved and
		/// calls back into it.
		/// </summary>
		private bool _persisting;

		/// <summary>Starts listening to the shared preference config for <see
		/// cref="PreferencesConfiguration.QualityLevel"/>, <see cref="PreferencesConfiguration.FullScreenMode"/>
		/// and <see cref="PreferencesConfiguration.VSyncCount"/>.</summary>
		protected override void Start()
		{
			base.Start();

			// See if the manager is on this object
			this._preferences = this.GetComponent<PreferencesManagerControl>();

			// Not here, so look for it anywhere
			if (this._preferences == null)
			{
				this._preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(false, false);
			}

			if (this._preferences == null)
			{
				Debug.LogWarning("[EnginePreferencesControl] No PreferencesManagerControl to read from, so the stored engine settings will not be applied.");
				return;
			}

			// Both events route to the same handler, so a save made elsewhere is applied
			// immediately, not on the next load.
			this._preferences.OnLoaded.AddListener(this.AdoptAndApply);
			this._preferences.OnSaved.AddListener(this.AdoptAndApply);

			// If the settings loaded before this listener was ready, apply them now.
			if (this._preferences.Value != null)
			{
				this.AdoptAndApply(this._preferences.Value);
			}
		}

		protected override void OnDestroy()
		{
			if (this._preferences != null)
			{
				this._preferences.OnLoaded.RemoveListener(this.AdoptAndApply);
				this._preferences.OnSaved.RemoveListener(this.AdoptAndApply);
			}

			base.OnDestroy();
		}

		private void AdoptAndApply(PreferencesConfiguration configuration)
		{
			// Adopt mutates the configuration in place before Apply reads it, so freshly adopted
			// values equal the engine's and Apply changes nothing.
			bool adopted = EngineSettingsPlan.Adopt(
				configuration,
				QualitySettings.GetQualityLevel(),
				(int)Screen.fullScreenMode,
				QualitySettings.vSyncCount);

			this.Apply(configuration);

			// Saving to adopt a first run's values writes the configuration, whose save
			// comes back through this listener.
			if (!adopted || this._persisting)
			{
				return;
			}

			// Cleared in finally so a throwing Save does not leave later adoptions permanently
			// skipped.
			this._persisting = true;
			try
			{
				this._preferences.Save();
			}
			finally
			{
				this._persisting = false;
			}
		}

		private void Apply(PreferencesConfiguration configuration)
		{
			EngineSettingsPlan plan = EngineSettingsPlan.For(configuration, QualitySettings.names.Length);
			if (plan.IsEmpty)
			{
				return;
			}

			// Each setting is only changed when it differs, because the display
			// reconfigures itself when Screen.fullScreenMode is set.
			if (plan.QualityLevel.HasValue && plan.QualityLevel.Value != QualitySettings.GetQualityLevel())
			{
				QualitySettings.SetQualityLevel(plan.QualityLevel.Value);
			}

			if (plan.FullScreenMode.HasValue && plan.FullScreenMode.Value != (int)Screen.fullScreenMode)
			{
				Screen.fullScreenMode = (FullScreenMode)plan.FullScreenMode.Value;
			}

			if (plan.VSyncCount.HasValue && plan.VSyncCount.Value != QualitySettings.vSyncCount)
			{
				QualitySettings.vSyncCount = plan.VSyncCount.Value;
			}
		}
	}
}
