using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Why a rider is being moved with something, so the reasons can be told apart in the log.
    /// </summary>
    public enum CarriageReason
    {
        /// <summary>An explicit teleport.</summary>
        Teleport,
        /// <summary>The library pushing a passenger out of a transient it lost.</summary>
        Evacuation,
        /// <summary>Riders follow a weapon / armature swap.</summary>
        ArmatureSwap,
        /// <summary>
        /// Boarded, ExitedTrigger and LeftFootprint have no summary. Their names are the only label
        /// the log gets.
        /// </summary>
        Boarded,
        ExitedTrigger,
        LeftFootprint,
        /// <summary>
        /// Couplings that followed an item while it was landing, so that reparenting it onto
        /// something mid-drop does not carry them with it.
        /// </summary>
        Arrival,
        /// <summary>
        /// An item warped while its riders were on it. Brought back to the transform.
        /// </summary>
        CarrierMissing,
        /// <summary>The route the passenger rode on changed under it (its carrier was removed from the layout).</summary>
        RouteChanged
    }
}
