/*
 * Lobby main interface component with no behaviour of its own beyond StrictMonoBehaviour.
 */
using UnityEngine;
using IF.Unity.Engine.Scripts;
using UnityEngine.SceneManagement;

namespace Scenes.Lobby.Scripts
{
    public class LobbyMainInterfaceControl : StrictMonoBehaviour
    {
    }
}
