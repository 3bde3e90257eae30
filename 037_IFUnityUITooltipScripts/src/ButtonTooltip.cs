/*
 * Shows this object's Tooltip string through the scene's tooltip manager while the pointer is over
 * it, and hides it again on pointer exit, disable or destroy. The _isShowing flag means Clear only
 * hides a simple tooltip that this component showed, so other buttons' tooltips are left alone.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IF.Unity.UI.Tooltip.Scripts
{
    public class ButtonTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Tooltip;
        private bool _isShowing;

        public void OnPointerEnter(PointerEventData eventData)
        {
            var manager = GetManager();
            if (manager == null)
            {
                return;
            }

            manager.SetSimpleTooltip(Tooltip);
            _isShowing = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Clear();
        }

        private void OnDisable()
        {
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }

        private void Clear()
        {
            if (!_isShowing)
            {
                return;
            }

            // The flag is reset before the manager lookup, so a missing manager cannot leave it
            // stuck at true.
            _isShowing = false;

            var manager = GetManager();
            if (manager == null)
            {
                return;
            }

            manager.ClearSimpleTooltip();
        }

        private MouseToolTipManagerControl GetManager()
        {
            return this.GetSingleInstanceComponent<MouseToolTipManagerControl>(false, false);
        }
    }
}
