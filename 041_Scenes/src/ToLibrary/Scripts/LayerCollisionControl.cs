/*
 * At Start, sets one global physics rule that turns collisions between Layer1 and Layer2 off, or
 * back on when Ignore is false.
 */
using UnityEngine;
namespace ToLibrary.Scripts
{
    class LayerCollisionControl : MonoBehaviour
    {
        public string Note;
        public int Layer1;
        public int Layer2;
        public bool Ignore = true;
        private void Start()
        {
            Physics.IgnoreLayerCollision(Layer1, Layer2, Ignore);
        }
    }
}
