using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Pulse.Scripts
{
    /// <summary>
    /// Sends pulses from this facility to others: each pulse is a copy of the prefab that travels to
    /// its target and is destroyed on arrival (or when the target is gone).
    /// </summary>
    public class PulseManagerControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        public GameObject PulsePrefab;
        public GameObject FailedPulsePrefab;
        [Tooltip("Metres per second.")]
        public float Speed = 20f;
        [Tooltip("Most pulses in flight from this facility; further ones are dropped.")]
        public int MaxPulses = 32;

        private readonly List<(GameObject Pulse, Transform Target)> _pulses = new List<(GameObject, Transform)>();

        public int ActivePulses => _pulses.Count;

        public void SpawnTrace(Transform target, bool failed)
        {
            var prefab = failed && FailedPulsePrefab != null ? FailedPulsePrefab : PulsePrefab;
            if (target == null || prefab == null || _pulses.Count >= MaxPulses) return;
            _pulses.Add((Instantiate(prefab, transform.position, Quaternion.identity, transform), target));
        }

        public void SpawnTrace(List<Transform> targets, bool failed)
        {
            foreach (var target in targets) SpawnTrace(target, failed);
        }

        public void Update()
        {
            for (var i = _pulses.Count - 1; i >= 0; i--)
            {
                var (pulse, target) = _pulses[i];
                if (pulse != null && target != null)
                {
                    var t = pulse.transform;
                    t.position = Vector3.MoveTowards(t.position, target.position, Speed * Time.deltaTime);
                    if ((t.position - target.position).sqrMagnitude > 0.0001f) continue;
                }
                if (pulse != null) Destroy(pulse);
                _pulses.RemoveAt(i);
            }
        }
    }
}
