using System;
using UnityEngine;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>Calls its flush once a frame on the main thread until destroyed; its object goes with it.</summary>
    public sealed class BridgePump : MonoBehaviour
    {
        private Action _flush;

        public static BridgePump Create(Action flush)
        {
            var go = new GameObject(nameof(BridgePump));
            DontDestroyOnLoad(go);
            var pump = go.AddComponent<BridgePump>();
            pump._flush = flush ?? throw new ArgumentNullException(nameof(flush));
            return pump;
        }

        private void Update() => _flush?.Invoke();

        private void OnDestroy()
        {
            _flush = null;
            if (gameObject != null) Destroy(gameObject);
        }
    }
}
