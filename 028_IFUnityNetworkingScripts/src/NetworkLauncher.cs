using TMPro;
using UnityEngine;

namespace IF.Unity.Networking.Scripts
{
    public class NetworkLauncher : MonoBehaviour
    {
        /// <summary>
        /// This client's version number.
        /// </summary>
        private string gameVersion = "1";

        [Tooltip("The Ui Panel to let the user enter name, connect and play")]
        [SerializeField] private GameObject controlPanel;

        [Tooltip("The Ui Text to inform the user about the connection progress")]
        [SerializeField] private TMP_Text feedbackText;

        [Tooltip("The maximum number of players per room")]
        [SerializeField] private byte maxPlayersPerRoom = 4;

        /// <summary>
        /// Keep track of the current process.
        /// </summary>
        private bool isConnecting;

        public string LevelName = "Workbench/Networking/Scenes/SimpleNetworking";

        // Awake is called when the script instance is being loaded.
        private void Awake()
        {
        }

        // Start is called on the frame when a script is enabled just before any of the Update methods are called the first time.
        private void Start()
        {
            // Calling Connect on start clears the feedback text and hides the panel before the
            // first frame is shown.
            Connect();
        }

        /// <summary>
        /// Start the connection process.
        /// </summary>
        public void Connect()
        {
            // we want to make sure the log is clean everytime we connect, we might have several failed attempt
            // if connection failed.
            feedbackText.text = "";

            // keep track of the will to join a room
            isConnecting = true;
            // The panel stays hidden from here on, because nothing in this class shows it again.
            controlPanel.SetActive(false);
        }

        private void LogFeedback(string message)
        {
            Debug.Log(message);
        }
    }
}
