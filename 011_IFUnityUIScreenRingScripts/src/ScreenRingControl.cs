/*
 * Turns the ring by a fixed step on input. Start gets the rotation control and hooks both actions.
 * Each performed callback wraps the press in a GenericEvent carrying whether Shift is held. The
 * handlers then move the rotation control's target Y angle, and that control eases toward it. The
 * callbacks are removed through DisposeOnDestroy.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.ScreenRing.Scripts
{
    [RequireComponent(typeof(InterpolatedRotationControl))]
    public class ScreenRingControl : StrictMonoBehaviour
    {
        public bool UseAlternateKeys = true;
        public float RotationPerSwipe = 45f;

        private InterpolatedRotationControl _rotationControl;
        public bool UseLowPriorityEvents;

        [Tooltip("Turn the ring back and forth. Held with Shift, a press counts as the alternate key.")]
        public InputActionReference PreviousAction;
        public InputActionReference NextAction;

        #region Functions

        protected override void Start()
        {
            _rotationControl = GetComponent<InterpolatedRotationControl>();
            Hook(PreviousAction, OnPrevious);
            Hook(NextAction, OnNext);
        }

        private void Hook(InputActionReference reference, System.Action<object, GenericEvent> handler)
        {
            // An unassigned reference or action leaves that direction without a hook, with no
            // error.
            if (reference == null || reference.action == null) return;
            reference.action.Enable();
            // Shift counts as held only when a keyboard is present. With no keyboard the flag is
            // false, so presses do nothing while UseAlternateKeys is on.
            System.Action<InputAction.CallbackContext> performed = _ => handler(this, new GenericEvent(Keyboard.current != null && Keyboard.current.shiftKey));
            reference.action.performed += performed;
            // Removes the exact delegate added above when the component is destroyed.
            DisposeOnDestroy(System.Reactive.Disposables.Disposable.Create(() => reference.action.performed -= performed));
        }

        private void OnPrevious(object sender, GenericEvent e)
        {
            if (e.Handled) return;

            // With UseAlternateKeys on, a press without Shift is ignored. With it off, every press
            // turns the ring.
            if (UseAlternateKeys && !e.IsAlternate) return;

            // This sets the target, not the angle itself. For example, with a step of 45 the
            // target goes from 0 to 45, and OnNext brings it back to 0.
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
