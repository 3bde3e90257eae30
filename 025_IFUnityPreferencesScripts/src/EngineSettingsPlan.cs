namespace IF.Unity.Preferences.Scripts
{
	/// <summary>
	/// Works out which engine settings a preferences configuration asks for and corrects the
	/// values that would be rejected.
	/// </summary>
	/// <remarks><see cref="PreferencesConfiguration.QualityLevel"/>,
	/// <see cref="PreferencesConfiguration.FullScreenMode"/> and
	/// <see cref="PreferencesConfiguration.VSyncCount"/> reach straight into Unity's
	/// <see cref="UnityEngine.QualitySettings"/> and <see cref="UnityEngine.Screen"/>, where an
	/// out-of-range value fails or reconfigures the display. The correction is a separate step
	/// from the decision, so it can be tested without Unity playing anything.</remarks>
	public sealed class EngineSettingsPlan
	{
		/// <summary>What each value is before anything has been stored for it.</summary>
		public const int Unset = -1;

		private EngineSettingsPlan(int? qualityLevel, int? fullScreenMode, int? vSyncCount)
		{
			this.QualityLevel = qualityLevel;
			this.FullScreenMode = fullScreenMode;
			this.VSyncCount = vSyncCount;
		}

		/// <summary>The quality level to apply, or <c>null</c> to leave it alone.</summary>
		public int? QualityLevel { get; }

		/// <summary>The <see cref="UnityEngine.FullScreenMode"/> value to apply, or <c>null</c>.</summary>
		public int? FullScreenMode { get; }

		/// <summary>The vertical sync count to apply, or <c>null</c> to leave it alone.</summary>
		public int? VSyncCount { get; }

		/// <summary>When there is nothing worth forcing onto the engine.</summary>
		public bool IsEmpty
		{
			get { return this.QualityLevel == null && this.FullScreenMode == null && this.VSyncCount == null; }
		}

		/// <summary>
		/// Decides what, if anything, the stored configuration asks of the engine.
		/// </summary>
		/// <param name="configuration">The configuration, or <c>null</c> while one has not loaded.</param>
		/// <param name="qualityLevelCount">How many quality levels the project defines.</param>
		public static EngineSettingsPlan For(PreferencesConfiguration configuration, int qualityLevelCount)
		{
			if (configuration == null)
			{
				return new EngineSettingsPlan(null, null, null);
			}

			int? qualityLevel = null;
			// The Unset check is covered by the >= 0 test too, and a count of zero admits no level
			// at all.
			if (configuration.QualityLevel != EngineSettingsPlan.Unset &&
				configuration.QualityLevel >= 0 &&
				configuration.QualityLevel < qualityLevelCount)
			{
				qualityLevel = configuration.QualityLevel;
			}

			// Unlike the other two, any stored mode except Unset passes through unchecked, so an
			// undefined enum value reaches Screen.fullScreenMode.
			int? fullScreenMode = configuration.FullScreenMode == EngineSettingsPlan.Unset
				? null
				: (int?)configuration.FullScreenMode;

			int? vSyncCount = null;
			// Only 0 to 2 pass; Unset (-1) and any larger count leave vertical sync alone.
			if (configuration.VSyncCount >= 0 && configuration.VSyncCount <= 2)
			{
				vSyncCount = configuration.VSyncCount;
			}

			return new EngineSettingsPlan(qualityLevel, fullScreenMode, vSyncCount);
		}

		/// <summary>
		/// Fills in the current engine settings for any the configuration has not stored, so the
		/// defaults are saved with the rest of the configuration on the next save.
		/// </summary>
		/// <returns><c>true</c> when anything was filled in, which means it should be saved.</returns>
		public static bool Adopt(PreferencesConfiguration configuration, int currentQualityLevel, int currentFullScreenMode, int currentVSyncCount)
		{
			if (configuration == null)
			{
				return false;
			}

			bool changed = false;

			// Only exactly Unset is replaced; other out-of-range values stay stored and are
			// skipped by For, so they are never overwritten.
			if (configuration.QualityLevel == EngineSettingsPlan.Unset)
			{
				configuration.QualityLevel = currentQualityLevel;
				changed = true;
			}

			if (configuration.FullScreenMode == EngineSettingsPlan.Unset)
			{
				configuration.FullScreenMode = currentFullScreenMode;
				changed = true;
			}

			if (configuration.VSyncCount == EngineSettingsPlan.Unset)
			{
				configuration.VSyncCount = currentVSyncCount;
				changed = true;
			}

			return changed;
		}
	}
}
