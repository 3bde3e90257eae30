/*
 * Three reference points: transform pivot, rigidbody centre of mass, renderer bounds centre.
 */
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public enum TeleportOriginType
    {
        TransformPivot,
        RigibodyCenterOfMass,
        RendererBoundsCenter
    }
}
