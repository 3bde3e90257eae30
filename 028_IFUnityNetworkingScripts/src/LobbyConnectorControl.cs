/*
 * An empty MonoBehaviour with no fields or behaviour.
 */
using UnityEngine;

namespace IF.Unity.Networking.Scripts
{
    public class LobbyConnectorControl : MonoBehaviour
    {
    }
}
