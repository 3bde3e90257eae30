using UnityEngine;
using TMPro;

namespace IF.Unity.UI.ContentScreen.Scripts {
    /// <summary>
    /// Contents of a specific panel
    /// </summary>
    public class PanelContentControl : MonoBehaviour {
        /// <summary>
        /// The Title of the Panel
        /// </summary>
        public TMP_Text Title;

        /// <summary>
        /// The message content of the panel
        /// </summary>
        public TMP_Text TextContent;

        /// <summary>
        /// Display an image in this panel
        /// </summary>
        public SpriteRenderer SpriteContent;

        /// <summary>
        /// Display a model in this panel
        /// </summary>
        public MeshRenderer MeshContent;

        /// <summary>
        /// Display a video in this panel
        /// </summary>
        public UnityEngine.Video.VideoPlayer VideoPlayer;


        /// <summary>
        /// Unity calls Start once, before the first frame update this component is enabled for.
        /// Nothing here assigns or checks the content references, so they keep whatever values they
        /// were given before this runs.
        /// </summary>
        void Start() {

        }
    }
}
