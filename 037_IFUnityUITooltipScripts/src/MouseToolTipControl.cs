/*
 * Holds the text of one tooltip panel. When UseMousePosition is set, it moves the panel to the
 * pointer's screen position in LateUpdate, after other updates in the frame. The manager sets and
 * clears the text, and Tooltip reads it back for copying.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Tooltip.Scripts
{
    using Camera = UnityEngine.Camera;

    public class MouseToolTipControl : MonoBehaviour
    {
        public TMP_Text TooltipValue;

        public bool UseMousePosition;

        public string Tooltip => TooltipValue.text;

        private void LateUpdate()
        {
            if (!UseMousePosition)
            {
                return;
            }

            if (gameObject == null)
            {
                return;
            }

            var mainCam = Camera.main;
            // Positioning is skipped for a frame with no main camera or no pointer device.
            if (mainCam == null || Pointer.current == null)
            {
                return;
            }

            // The tooltip sits on a screen-space canvas, laid out in screen pixels, so it follows the pointer as is.
            transform.position = Pointer.current.position.ReadValue();
        }

        public void SetTooltip(string toolTip)
        {
            TooltipValue.text = toolTip;
        }

        public void ClearTooltip()
        {
            TooltipValue.text = string.Empty;
        }
    }
}
