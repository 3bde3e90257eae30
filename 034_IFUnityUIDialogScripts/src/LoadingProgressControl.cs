using UnityEngine;

/// <summary>
/// Spins the loading indicator clockwise about its Z axis, <c>RotateSpeed</c> degrees per second.
/// </summary>
namespace IF.Unity.UI.Dialog.Scripts
{
    public class LoadingProgressControl : MonoBehaviour
    {
        public float RotateSpeed = 200f;

        private RectTransform? _rectComponent;

        private void Start()
        {
            this._rectComponent = GetComponent<RectTransform>();
        }

        private void Update()
        {
            // Negative angle turns clockwise; deltaTime keeps the speed in degrees per second
            // whatever the frame rate.
            this._rectComponent!.Rotate(0, 0, this.RotateSpeed * Time.deltaTime * -1);
        }
    }
}
