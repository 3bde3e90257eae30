/*
 * Keeps a fixed stock of cube blocks without colliders for FallingBlockControl, reached through
 * static Get and Return via the last instance to run Awake. Awake pre-builds PoolSize inactive
 * cubes under this object. Get pops one, then places, scales, colours and activates it, and Return
 * deactivates a cube and pushes it back. The pool never grows: when it is empty or no instance
 * exists, Get returns null and callers must cope with that.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public class FallingBlockPool : MonoBehaviour
    {
        private static FallingBlockPool _instance;
        private readonly Stack<GameObject> _pool = new Stack<GameObject>();
        public int PoolSize = 50;

        private void Awake()
        {
            _instance = this;
            PreAllocate();
        }

        private void PreAllocate()
        {
            for (var i = 0; i < PoolSize; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "FallingBlock_Pooled";
                var collider = go.GetComponent<Collider>();
                // Without a collider the falling cubes take no part in physics or in overlap
                // queries such as Physics.OverlapBox.
                if (collider != null) Destroy(collider);
                go.AddComponent<FallingBlockControl>();
                go.SetActive(false);
                go.transform.SetParent(transform, false);
                _pool.Push(go);
            }
        }

        public static GameObject Get(Vector3 position, float scale, Material material, Transform parent)
        {
            if (_instance == null || _instance._pool.Count == 0)
                return null;

            var obj = _instance._pool.Pop();
            // Reparenting comes first, because reparenting with worldPositionStays false after
            // setting the position would shift the block away from the requested world position.
            obj.transform.SetParent(parent, false);
            obj.transform.position = position;
            obj.transform.localScale = Vector3.one * scale;

            var renderer = obj.GetComponent<MeshRenderer>();
            if (renderer != null)
                renderer.sharedMaterial = material;

            var fallingBlock = obj.GetComponent<FallingBlockControl>();
            if (fallingBlock != null)
                fallingBlock.ResetState();

            // Activated last so FallingBlockControl.Update only runs once the block is placed.
            obj.SetActive(true);
            return obj;
        }

        public static void Return(GameObject cube)
        {
            if (_instance == null)
            {
                // With no pool alive the object has nowhere to go, so it is destroyed instead.
                Destroy(cube);
                return;
            }

            cube.SetActive(false);
            cube.transform.SetParent(_instance.transform, false);
            _instance._pool.Push(cube);
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }
    }
}
