/*
 * Holds inspector settings for a connection panel, feedback text, room size, level name and game
 * version. Start calls Connect once, and Connect has an empty body.
 */
using TMPro;
using UnityEngine;
namespace Workbench.Networking.Scripts
{
    public class NetworkLauncher : MonoBehaviour
    {
        [Tooltip("The Ui Panel to let the user enter name, connect and play")]
        [SerializeField]
        private GameObject controlPanel;
        [Tooltip("The Ui Text to inform the user about the connection progress")]
        [SerializeField]
        private TMP_Text feedbackText;
        [Tooltip("The maximum number of players per room")]
        [SerializeField]
        private byte maxPlayersPerRoom = 4;
        public string LevelName = "Workbench/Networking/Scenes/SimpleNetworking";
        private string gameVersion = "1";
        private bool isConnecting;
        void Awake()
        {
        }
        void Start()
        {
            Connect();
        }
        public void Connect()
        {
        }
    }
}
