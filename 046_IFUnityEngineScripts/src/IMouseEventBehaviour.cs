/*
 * Groups Unity's mouse enter, over and exit messages into one contract.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public interface IMouseEventBehaviour
    {
        void OnMouseEnter();
        void OnMouseOver();

        void OnMouseExit();
    }
}
