/*
 * Declares no members; all behaviour comes from StrictMonoBehaviour.
 */
#nullable enable
namespace Scenes.Lobby.Scripts
{
    using IF.Unity.Engine.Scripts;

    public class LobbyMainInterfaceControl : StrictMonoBehaviour
    {
    }
}
