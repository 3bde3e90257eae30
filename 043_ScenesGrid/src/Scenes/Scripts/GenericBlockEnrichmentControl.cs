/*
 * Add-on component for a block that looks up the block's primary control on the same GameObject
 * and, when disabled, calls its InvalidateMaterial so the block recomputes its material.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public class GenericBlockEnrichmentControl<T, TBlockControl> : StrictMonoBehaviour
        where TBlockControl : GenericBlockControl<T> where T : class
    {
        private TBlockControl _primaryControl;

        public GenericDiagnosticsManagerControl<T> Parent { get; set; }

        public TBlockControl PrimaryControl
        {
            get
            {
                // Cached after the first success; while none is found, the lookup repeats on each
                // access.
                if (_primaryControl == null) gameObject.TryGetComponent<TBlockControl>(out _primaryControl);
                return _primaryControl;
            }
        }

        protected virtual void UpdateMaterial()
        {
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (PrimaryControl != null)
            {
                PrimaryControl.InvalidateMaterial();
            }
        }
    }
}
