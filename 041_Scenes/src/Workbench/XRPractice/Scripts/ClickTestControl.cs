/*
 * Logs each pointer enter, exit and press on this object, which the EventSystem delivers through
 * the three handler interfaces.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
namespace Workbench.XRPractice.Scripts
{
    public class ClickTestControl : IF.Unity.Engine.Scripts.StrictMonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        public InputActionReference Click;
        protected override void Update()
        {
        }
        /// <summary>
        /// Each handler logs the whole PointerEventData, whose text lists the pointer's position
        /// and what was hit.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            Debug.Log(eventData);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            Debug.Log(eventData);
        }
        public void OnPointerDown(PointerEventData eventData)
        {
            Debug.Log(eventData);
        }
    }
}
