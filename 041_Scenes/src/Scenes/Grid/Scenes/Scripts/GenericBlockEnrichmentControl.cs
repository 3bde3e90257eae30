/*
 * Companion component for a block GameObject that links to its diagnostics manager; PrimaryControl
 * looks up the block control on every access and is null when the object has none.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public class GenericBlockEnrichmentControl<T, TBlockControl> : StrictMonoBehaviour
        where T : class
        where TBlockControl : GenericBlockControl<T>
    {
        public GenericDiagnosticsManagerControl<T> Parent { get; set; }

        public TBlockControl PrimaryControl => gameObject.TryGetComponent(out TBlockControl component) ? component : null;

        protected virtual void UpdateMaterial()
        {
        }
    }
}
