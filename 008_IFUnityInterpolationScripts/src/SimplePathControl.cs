/*
 * Moves this object through the Targets waypoints in a loop, easing toward each one in turn and
 * switching once it is within MinDistance.
 */
using UnityEngine;

namespace IF.Unity.Interpolation.Scripts
{
    public class SimplePathControl : MonoBehaviour
    {
        public Transform[] Targets;

        public float MoveRate = 0.5f;
        public float MinDistance = 3f;

        private Transform _currentTarget;
        /// <summary>
        /// Counts the waypoints reached and is read only through the modulo, so three targets cycle
        /// 0, 1, 2, 0.
        /// </summary>
        private int _index;
        private void Start()
        {
            // Needs at least one entry in Targets to start on element 0.
            _currentTarget = Targets[0];
        }

        private void Update()
        {
            if (Vector3.Distance(transform.position, _currentTarget.position) <= MinDistance)
            {
                // Each arrival moves on to the next element; the modulo wraps back to the start.
                _currentTarget = Targets[++_index % Targets.Length];
            }

            transform.position = Vector3.Slerp(transform.position, new Vector3(_currentTarget.position.x, _currentTarget.position.y, _currentTarget.position.z), Time.deltaTime * MoveRate);
        }
    }
}
