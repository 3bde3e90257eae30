using UnityEngine;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Notifies the parent <see cref="GenericFacilityControl"/> when the avatar enters or exits
    /// the facility's proximity zone.
    ///
    /// On enter, the notifier also informs the force-directed layout engine that this facility
    /// is currently occupied. On exit, the occupied facility is cleared again.
    /// </summary>
    public class FacilityOccupancyNotifierControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Both references are looked up again on each enable, so reparenting takes effect the next
        /// time the object is enabled.
        /// </summary>
        private ForceDirectedLayoutEngine _layoutEngine;
        private GenericFacilityControl _facility;

        /// <summary>
        /// Enabling this object counts as the avatar entering the zone; disabling it counts as
        /// leaving.
        /// </summary>
        protected override void OnEnable()
        {
            _facility = GetComponentInParent<GenericFacilityControl>();
            _layoutEngine = FindAnyObjectByType<ForceDirectedLayoutEngine>();

            if (_facility != null)
                _facility.OnProximityEnter();

            // The layout engine is told only when both the engine and the facility were found.
            if (_layoutEngine != null && _facility != null)
                _layoutEngine.SetOccupiedFacility(_facility.gameObject);
        }

        protected override void OnDisable()
        {
            if (_facility != null)
                _facility.OnProximityExit();

            if (_layoutEngine != null && _facility != null)
                _layoutEngine.ClearOccupiedFacility(_facility.gameObject);
        }
    }
}
