using IF.Unity.Engine.Scripts;
using IF.Unity.Spacial.Scripts.Map;
using UnityEngine;

namespace Scenes.Grid.Scripts
{
    /// <summary>
    /// Map provider for the grid scene. Can be used in other scenes (e.g. inactive blocks).
    /// </summary>
    public class GridMapProviderControl : StrictMonoBehaviour
    {
        public Vector3 Origin = new Vector3(0, 50, 0);

        private GroupMapProvider<IMapProvider> _mapProvider;

        private PreferencesManagerControl _preferencesManager;

        /// <summary>
        /// Variants from which one is chosen at runtime.
        /// </summary>
        private readonly MapProviderControl[] _mapProviderVariants =
        {
            new TimeBarMapProvider(),
            new SpiralMapProvider()
        };

        public int DefaultMapProviderVariantIndex;

        /// <summary>
        /// Map provider reflecting the entire grid.
        /// </summary>
        public IGroupMapProvider MapProvider => _mapProvider;

        public IMapProvider CurrentMapProvider
        {
            get
            {
                if (_preferencesManager != null && _preferencesManager.IsConfigured)
                {
                    // The stored index is used without a range check, so a value outside 0..1
                    // throws IndexOutOfRangeException here.
                    return _mapProviderVariants[_preferencesManager.Value.GridMapVariantIndex];
                }

                // Used while preferences are not yet loaded or no manager exists; must be 0 or 1
                // to index the two variants.
                return _mapProviderVariants[DefaultMapProviderVariantIndex];
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Looked up on every enable so a re-created preferences manager is picked up.
            _preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);

            // The grid layout is fixed once per enable; later changes to GridMapVariantIndex take
            // effect only after the component is re-enabled.
            _mapProvider = new GroupMapProvider<IMapProvider>(CurrentMapProvider, Origin);

        }

    } // GridMapProviderControl
} // Scenes.Grid.Scripts
