/*
 * Moves this object along its local Z axis with the scroll wheel, two units per scroll step,
 * between MaxZoomOutValue and MinZoomInValue.
 */
using System;
using UnityEngine;
namespace ToLibrary.Scripts
{
    public class ViewZoomControl : MonoBehaviour
    {
        [Range(-1, 1)]
        public int MinZoomInValue = 1;
        [Range(-1, 1)]
        public int MaxZoomOutValue = -7;
        void Start()
        {
            
        }
        void Update()
        {
            var delta = Input.mouseScrollDelta.y;
            if (Math.Abs(delta) > 0f)
            {
                var zValue = transform.localPosition.z + delta * 2;
                // A step that would overshoot is dropped, not clamped: from z 0 with the default
                // limits, scrolling +1 gives 2, which is above 1, so nothing moves.
                if(zValue > MinZoomInValue || zValue < MaxZoomOutValue)
                {
                    return;
                }
                var z = new Vector3(transform.localPosition.x, transform.localPosition.y, zValue);
                transform.localPosition = z;
            }
            
        }
    }
}
