/*
 * Eases this object toward each Transform in Targets in turn, switching once it is within
 * MinDistance and wrapping to the start; Targets needs at least one entry.
 */
using UnityEngine;
namespace Workbench.Combined.Scripts
{
    public class SimplePathControl : MonoBehaviour
    {
        public Transform[] Targets;
        public float MoveRate = 0.5f;
        public float MinDistance = 3;
        private Transform _currentTarget;
        private int _index = 0;
        void Start()
        {
            _currentTarget = Targets[0];
        }
        void Update()
        {
            if (Vector3.Distance(transform.position, _currentTarget.position) <= MinDistance)
            {
                // _index starts at 0, so the first arrival picks Targets[0] again; after that the
                // order runs 1, 2 and so on, then wraps.
                _currentTarget = Targets[_index++ % Targets.Length];
            }
            // Each frame covers a fraction of the remaining way, so motion slows near the target.
            transform.position = Vector3.Slerp(transform.position,
                new Vector3(_currentTarget.position.x, _currentTarget.position.y, _currentTarget.position.z),
                Time.deltaTime * MoveRate);
        }
    }
}
