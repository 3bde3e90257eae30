/*
 * While enabled, asks the scene's force-directed layout engine to hold the enclosing facility
 * still, passing itself as the holder. It releases that hold on disable.
 */
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using IF.Unity.Engine.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class FacilityFreezeNotifierControl : StrictMonoBehaviour
    {
        protected override void OnEnable()
        {
            base.OnEnable();
            Resolve();
            if (_layoutEngine == null || _facility == null)
                return;

            _layoutEngine.HoldFacilityStill(_facility.gameObject, this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Only the references found at enable are used; if none were found, disabling does
            // nothing.
            if (_layoutEngine == null || _facility == null)
                return;

            _layoutEngine.ReleaseFacilityHold(_facility.gameObject, this);
        }

        void Resolve()
        {
            // Each lookup runs only while its field is still null.
            if (_facility == null)
                _facility = GetComponentInParent<GenericFacilityControl>();

            if (_layoutEngine == null)
                _layoutEngine = UnityEngine.Object.FindAnyObjectByType<Graph.ForceDirectedLayoutEngine>();
        }

        ForceDirectedLayoutEngine _layoutEngine;
        GenericFacilityControl _facility;
    }
}
