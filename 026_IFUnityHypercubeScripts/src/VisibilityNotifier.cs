/*
 * Forwards Unity's renderer visibility callbacks on this object to the TesseractControl passed to
 * Initialize.
 */
using UnityEngine;

namespace IF.Unity.Hypercube.Scripts
{
    public class VisibilityNotifier : MonoBehaviour
    {
        private TesseractControl _parent;

        public void Initialize(TesseractControl parent)
        {
            _parent = parent;
        }

        private void OnBecameVisible()
        {
            // Before Initialize runs, _parent is null and the event is dropped.
            _parent?.OnChildBecameVisible();
        }

        private void OnBecameInvisible()
        {
            _parent?.OnChildBecameInvisible();
        }
    }
}
