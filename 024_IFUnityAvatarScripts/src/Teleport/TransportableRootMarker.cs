/*
 * An empty component with no behaviour, usable only as a marker.
 */
namespace IF.Unity.Avatar.Scripts.Teleport
{
    using UnityEngine;

    public class TransportableRootMarker : MonoBehaviour
    {
    }
}
