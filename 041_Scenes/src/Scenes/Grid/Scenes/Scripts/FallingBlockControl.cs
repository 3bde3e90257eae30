/*
 * Moves a pooled block straight down each frame and hands it back to FallingBlockPool once it
 * reaches DestroyAtY.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public class FallingBlockControl : StrictMonoBehaviour
    {
        public float FallSpeed = 10f;
        public float DestroyAtY = -1f;

        public const float DefaultSpawnHeight = 20f;
        public const float DefaultScale = 0.3f;

        public void ResetState()
        {
        }

        protected override void Update()
        {
            base.Update();
            // Scaled by deltaTime: with FallSpeed 10, a block dropped from DefaultSpawnHeight 20
            // covers the 21 units to the default DestroyAtY of -1 in about 2.1 seconds.
            transform.position += Vector3.down * (FallSpeed * Time.deltaTime);

            if (transform.position.y <= DestroyAtY)
            {
                FallingBlockPool.Return(gameObject);
            }
        }
    }
}
