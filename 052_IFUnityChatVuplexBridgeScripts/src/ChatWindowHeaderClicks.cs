using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>Tells of double-clicks on the chat panel's title bar.</summary>
    public sealed class ChatWindowHeaderClicks : MonoBehaviour, IPointerClickHandler
    {
        public event Action DoubleClicked;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.clickCount == 2)
            {
                DoubleClicked?.Invoke();
            }
        }
    }

    /// <summary>Marks the Button in the chat panel's header that collapses and expands the panel.</summary>
    public sealed class ChatWindowCollapseButton : MonoBehaviour
    {
    }
}
