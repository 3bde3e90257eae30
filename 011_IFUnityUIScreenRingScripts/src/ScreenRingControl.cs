using IF.Unity.Engine.Scripts;
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;

namespace IF.Unity.UI.ScreenRing.Scripts
{
    [RequireComponent(typeof(InterpolatedRotationControl))]
    public class ScreenRingControl : StrictMonoBehaviour
    {
        public bool UseAlternateKeys = true;
        public float RotationPerSwipe = 45f;

        private InterpolatedRotationControl _rotationControl;
        public bool UseLowPriorityEvents;

        #region Functions

        protected override void Start()
        {
            _rotationControl = GetComponent<InterpolatedRotationControl>();
        }

        /// <summary>
        /// Both handlers skip events already handled and mark their own, so only one listener acts
        /// per input.
        /// </summary>
        private void OnPrevious(object sender, GenericEvent e)
        {
            if (e.Handled) return;

            // With alternate keys on, plain events are ignored and only alternate ones rotate the
            // ring.
            if (UseAlternateKeys && !e.IsAlternate) return;

            // Previous and next move the target in opposite directions; with 45, each step turns
            // the ring an eighth of a circle.
            _rotationControl.TargetYRotation += RotationPerSwipe;

            e.Handled = true;
        }

        private void OnNext(object sender, GenericEvent e)
        {
            if (e.Handled) return;

            if (UseAlternateKeys && !e.IsAlternate) return;

            _rotationControl.TargetYRotation -= RotationPerSwipe;

            e.Handled = true;
        }

        #endregion
    }
}
