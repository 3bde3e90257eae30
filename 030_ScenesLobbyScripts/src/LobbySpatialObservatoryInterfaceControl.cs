/*
 * Gives the lobby a UI handler that asks the BasicUiInteractionHelperControl on the same
 * GameObject to load the spatial observatory. RequireComponent keeps that helper attached.
 */
using IF.Unity.UI.Console.Scripts;
using UnityEngine;

namespace Scenes.Lobby.Scripts
{
    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class LobbySpatialObservatoryInterfaceControl : MonoBehaviour
    {
        public string SceneName = "Scenes/SpatialObservatory";

        public void EnterSpatialObservatory()
        {
            GetComponent<BasicUiInteractionHelperControl>().LoadSpatialObservatory();
        }
    }
}
