using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Where on the object the "destination" the teleport should land on, and
    /// arrive facing.
    /// </summary>
    public enum TeleportOriginType
    {
        /// <summary>
        /// The transform's pivot. The bare-prefab behaviour, so an object
        /// without explicit entries teleports the way it always did.
        /// </summary>
        TransformPivot,

        /// <summary>The rigidbody's centre of mass.</summary>
        RigibodyCenterOfMass,

        /// <summary>
        /// The middle of where the object's renderers actually sit.
        /// Falls back to the pivot if there are none.
        /// </summary>
        RendererBoundsCenter
    }
}
