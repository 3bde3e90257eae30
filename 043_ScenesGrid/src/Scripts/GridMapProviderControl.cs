namespace Scenes.Grid.Scripts
{
	using IF.Unity.Engine.Scripts;
	using IF.Unity.Preferences.Scripts;
	using IF.Unity.Spatial.Scripts.Map;

	using UnityEngine;


	/// <summary>
	/// Keeps the available MapProvider variants, and which to use.
	/// </summary>
	public class GridMapProviderControl
		:StrictMonoBehaviour
	{
		/// <summary>
		/// The current map provider.
		/// </summary>
		private GroupMapProvider<IMapProvider>            _mapProvider;

		/// <summary>
		/// Access to the current map provider.
		/// </summary>
		public IGroupMapProvider MapProvider
		{
			get
			{
				return this._mapProvider;
			}
		}

		/// <summary>
		/// The currently chosen MapProvider.
		/// </summary>
		public IMapProvider      CurrentMapProvider
		{
			get
			{
				if (this._preferencesManager != null && this._preferencesManager.IsConfigured)
				{
					// The saved variant index is used as is, so it must lie within the variant
					// array or this throws.
					return this._mapProviderVariants[this._preferencesManager.Value.GridMapVariantIndex];
				}
				// Used when no preferences manager is found or it is not yet configured; must be 0
				// or 1.
				return this._mapProviderVariants[this.DefaultMapProviderVariantIndex];
			}
		}

		/// <summary>
		/// Offset handed to the group provider as the map origin.
		/// </summary>
		public Vector3 Origin = new Vector3(0, 50, 0);

		/// <summary>
		/// The available map provider variants.
		/// </summary>
		private readonly MapProviderControl[]       _mapProviderVariants = new MapProviderControl[]
		{
			new TimeBarMapProvider(),
			new SpiralMapProvider()
		};

		public int                                  DefaultMapProviderVariantIndex;

		/// <summary>
		/// Refer to the PreferencesManager.
		/// </summary>
		private PreferencesManagerControl       _preferencesManager;

		protected override void OnEnable()
		{
			base.OnEnable();
			this._preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);

			// The provider is chosen once per enable, so a later change of preference takes effect
			// only on the next enable.
			this._mapProvider        = new GroupMapProvider<IMapProvider>(this.CurrentMapProvider, Origin);
		}
    }
}
