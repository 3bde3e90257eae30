using System;
using UnityEngine;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>
    /// Raises an event when its RectTransform changes size.
    ///
    /// Unity only delivers that message to components on the rect's own
    /// GameObject, so this sits on the panel while the host stays where it is.
    /// </summary>
    public sealed class ChatWindowResizeWatcher : MonoBehaviour
    {
        public event Action Resized;

        /// <summary>
        /// Fires for every size change, including each step of a drag-resize; callers debounce.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            // Unity sends this callback whether or not the component is active.
            if (!isActiveAndEnabled)
            {
                return;
            }

            Resized?.Invoke();
        }
    }
}
