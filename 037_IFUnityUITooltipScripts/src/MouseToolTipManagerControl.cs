/*
 * Owns a simple and a detailed tooltip panel and shows or hides each one on request. When the copy
 * input action fires, it copies the visible panel's text to the system clipboard. Awake enables
 * the action and subscribes OnCopy, and OnDestroy unsubscribes before the base cleanup. Both
 * panels start hidden in Start.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Growl.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Tooltip.Scripts
{
    public class MouseToolTipManagerControl : StrictMonoBehaviour
    {
        public MouseToolTipControl SimpleMouseToolTip;
        public MouseToolTipControl DetailedMouseToolTip;
        public InputActionReference CopyAction;

        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);

        public bool IsPlaying { get; private set; }

        protected override void Awake()
        {
            CopyAction.action.Enable();
            CopyAction.action.performed += OnCopy;
        }

        private void Start()
        {
            SimpleMouseToolTip.gameObject.SetActive(false);
            DetailedMouseToolTip.gameObject.SetActive(false);
        }

        public void SetDetailedTooltip(string toolTip)
        {
            DetailedMouseToolTip.SetTooltip(toolTip);
            DetailedMouseToolTip.gameObject.SetActive(true);
        }

        public void ClearDetailedTooltip()
        {
            DetailedMouseToolTip.gameObject.SetActive(false);
            DetailedMouseToolTip.ClearTooltip();
        }

        public void SetSimpleTooltip(string toolTip)
        {
            SimpleMouseToolTip.SetTooltip(toolTip);
            SimpleMouseToolTip.gameObject.SetActive(true);
        }

        public void ClearSimpleTooltip()
        {
            SimpleMouseToolTip.gameObject.SetActive(false);
            SimpleMouseToolTip.ClearTooltip();
        }

        private void OnCopy(InputAction.CallbackContext obj)
        {
            var content = "";

            // The detailed panel takes precedence, so if both panels are active, its text is the
            // one copied.
            if (DetailedMouseToolTip.gameObject.activeSelf)
            {
                content = DetailedMouseToolTip.Tooltip;
            }
            else if (SimpleMouseToolTip.gameObject.activeSelf)
            {
                content = SimpleMouseToolTip.Tooltip;
            }

            // Nothing is copied and no notification appears when neither panel is active or the
            // visible text is blank or whitespace.
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            GUIUtility.systemCopyBuffer = content;

            // A growl notification confirms the copy to the user.
            var manager = this.GetSingleInstanceComponent<GrowlManagerControl>(false, true);
            manager.AddNotification("Copied tooltip content to clipboard.");
        }

        protected override void OnDestroy()
        {
            // Unsubscribing stops the action asset, which can outlive this component, from calling
            // OnCopy on a destroyed object.
            CopyAction.action.performed -= OnCopy;

            base.OnDestroy();
        }
    }
}
