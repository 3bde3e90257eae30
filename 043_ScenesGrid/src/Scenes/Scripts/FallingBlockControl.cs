/*
 * Moves a pooled block straight down by FallSpeed units per second each frame and hands it back to
 * FallingBlockPool once its y position reaches DestroyAtY or lower.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public class FallingBlockControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        public float FallSpeed = 10.0f;
        public float DestroyAtY = -1.0f;
        public const float DefaultSpawnHeight = 20.0f;
        public const float DefaultScale = 0.3f;

        public void ResetState()
        {
        }

        public void Update()
        {
            transform.position += Vector3.down * (FallSpeed * Time.deltaTime);

            if (transform.position.y <= DestroyAtY)
            {
                FallingBlockPool.Return(gameObject);
            }
        }
    }
}
