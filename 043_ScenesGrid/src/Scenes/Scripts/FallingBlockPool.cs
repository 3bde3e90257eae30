/*
 * Keeps a fixed stack of colliderless cube primitives, built in Awake and parented inactive under
 * the pool. Static Get and Return go through the most recently awakened pool. Get pops a cube,
 * then places, scales, skins and activates it; Return deactivates a cube and pushes it back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public class FallingBlockPool : MonoBehaviour
    {
        public int PoolSize = 50;
        private static FallingBlockPool _instance;
        private readonly Stack<GameObject> _pool = new Stack<GameObject>();

        private void Awake()
        {
            // Static slot: a later pool's Awake replaces an earlier one.
            _instance = this;
            PreAllocate();
        }

        private void PreAllocate()
        {
            for (int i = 0; i < PoolSize; i++)
            {
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = "FallingBlock_Pooled";
                var collider = cube.GetComponent<Collider>();
                if (collider != null) Destroy(collider);
                
                cube.AddComponent<FallingBlockControl>();
                cube.SetActive(false);
                cube.transform.SetParent(transform, false);
                _pool.Push(cube);
            }
        }

        public static GameObject Get(Vector3 position, float scale, Material material, Transform parent)
        {
            // The pool never grows: with no pool or no free cube, Get returns null, so callers
            // must handle that.
            if (_instance == null || _instance._pool.Count == 0)
            {
                return null; // Pool exhausted
            }

            GameObject cube = _instance._pool.Pop();
            // The cube is parented first and then given its world position, so the position is
            // exact whatever the parent's transform.
            cube.transform.SetParent(parent, false);
            cube.transform.position = position;
            cube.transform.localScale = Vector3.one * scale;

            var renderer = cube.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
            }

            var falling = cube.GetComponent<FallingBlockControl>();
            if (falling != null)
            {
                falling.ResetState();
            }

            cube.SetActive(true);
            return cube;
        }

        public static void Return(GameObject cube)
        {
            if (_instance == null)
            {
                // With no pool alive there is nowhere to return to, so the cube is destroyed.
                Destroy(cube);
                return;
            }

            cube.SetActive(false);
            cube.transform.SetParent(_instance.transform, false);
            _instance._pool.Push(cube);
        }
        
        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
