using UnityEngine.UI;

namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// The client's one look for a dialog's scroll area: vertical scrolling only, a scroll bar that hides when
    /// everything fits, and a wheel step of a text line. Takes null, for dialogs whose scroll area is optional.
    /// </summary>
    public static class DcScrollbarStyle
    {
        public const float WheelStep = 30f;

        public static void Apply(ScrollRect scrollRect)
        {
            if (scrollRect == null) return;

            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = WheelStep;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
        }
    }
}
