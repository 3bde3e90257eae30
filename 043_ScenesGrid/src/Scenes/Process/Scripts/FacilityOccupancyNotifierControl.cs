using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts;

/// <summary>
/// Attaches to the avatar's interaction collider and notifies the parent facility
/// (and the layout engine) when the avatar's volume overlaps with the facility box.
/// </summary>
public class FacilityOccupancyNotifierControl : StrictMonoBehaviour
{
    private ForceDirectedLayoutEngine _layoutEngine;
    private GenericFacilityControl _facility;

    /// <summary>
    /// The facility and layout engine are looked up again on each enable, so a notifier moved under
    /// another facility reports to the new one.
    /// </summary>
    protected override void OnEnable()
    {
        _facility = GetComponentInParent<GenericFacilityControl>();
        _layoutEngine = FindAnyObjectByType<ForceDirectedLayoutEngine>();

        if (_facility != null)
        {
            _facility.OnProximityEnter();
        }

        // The layout engine is told only when both are found; a missing facility leaves occupancy
        // unchanged.
        if (_layoutEngine != null && _facility != null)
        {
            _layoutEngine.SetOccupiedFacility(_facility.gameObject);
        }
    }

    protected override void OnDisable()
    {
        if (_facility != null)
        {
            _facility.OnProximityExit();
        }

        if (_layoutEngine != null && _facility != null)
        {
            // The facility found at enable is the one cleared here, so enter and exit stay paired
            // even if the hierarchy changed in between.
            _layoutEngine.ClearOccupiedFacility(_facility.gameObject);
        }
    }
}
