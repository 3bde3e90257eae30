/*
 * Replaces the mouse cursor with CursorImage at Start.
 */
using UnityEngine;
namespace ToLibrary.UI.Scripts
{
    public class CursorDisplayControl : MonoBehaviour
    {
        public Texture2D CursorImage;
        public bool Visible;
        void Awake()
        {
        }
        // Start is called before the first frame update
        void Start()
        {
            // A zero hotspot is the image's top-left corner, and Auto uses a hardware cursor where
            // the platform supports it.
            Cursor.SetCursor(CursorImage, Vector2.zero, CursorMode.Auto);
        }
        private void OnEnable()
        {
        }
        private void OnDisable()
        {
        }
    }
}
