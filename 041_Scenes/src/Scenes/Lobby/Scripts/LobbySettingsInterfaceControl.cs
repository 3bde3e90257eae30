/*
 * Declares nothing of its own, inheriting everything from StrictMonoBehaviour.
 */
#nullable enable
namespace Scenes.Lobby.Scripts
{
    using IF.Unity.Engine.Scripts;

    public class LobbySettingsInterfaceControl : StrictMonoBehaviour
    {
    }
}
