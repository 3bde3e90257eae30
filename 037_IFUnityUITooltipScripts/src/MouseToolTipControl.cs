using TMPro;
using UnityEngine;

namespace IF.Unity.UI.Tooltip.Scripts
{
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
            if (mainCam == null)
            {
                return;
            }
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
