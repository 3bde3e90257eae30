/*
 * Lobby settings interface component with no behaviour of its own beyond StrictMonoBehaviour.
 */
using IF.Unity.Engine.Scripts;

namespace Scenes.Lobby.Scripts
{
    public class LobbySettingsInterfaceControl : StrictMonoBehaviour
    {
    }
}
