/*
 * Gives a button one method that hands the loading of the hall of supporters to the required
 * helper component; the room, scene and player-limit fields are serialized inspector settings.
 */
#nullable enable
namespace Scenes.Lobby.Scripts
{
    using IF.Unity.UI.Console.Scripts;
    using UnityEngine;

    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class LobbyHallOfSupportersInterfaceControl : MonoBehaviour
    {
        public string RoomName = "hos";
        public string SceneName = "Scenes/HallOfSupporters";
        public byte MaxPlayersInHall = 100;

        public void EnterHallOfSupporters()
        {
            this.GetComponent<BasicUiInteractionHelperControl>().LoadHallOfSupporters();
        }
    }
}
