/*
 * Abstract base for components that supply a simple and a detailed tooltip, each with a flag
 * saying whether that kind is available.
 */
using UnityEngine;

namespace IF.Unity.UI.Tooltip.Scripts
{
    public abstract class MouseToolTipProviderControl : MonoBehaviour
    {
        public abstract bool HasSimpleToolTip { get; }
        public abstract bool HasDetailedToolTip { get; }

        public abstract string GetSimpleToolTip();

        public abstract string GetDetailedToolTip();
    }
}
