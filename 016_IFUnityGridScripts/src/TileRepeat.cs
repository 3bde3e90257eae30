/*
 * Sets the renderer's main texture tiling once at start from the object's x and z scale, so larger
 * objects repeat the texture more.
 */
using UnityEngine;

namespace IF.Unity.Grid.Scripts
{
    public class TileRepeat : MonoBehaviour
    {
        public int LocalScaleMultiplier = 20;

        private void Start()
        {
            var localScale = transform.localScale;
            // For example, x scale 2 with multiplier 20 gives 40 repeats, and y scale is ignored.
            GetComponent<Renderer>().material.mainTextureScale = new Vector2(localScale.x * LocalScaleMultiplier, localScale.z * LocalScaleMultiplier);
        }

        private void Update()
        {
        }
    }
}
