/*
 * Adds and removes Transforms on a CinemachineTargetGroup on the same GameObject, which Start
 * looks up. Until that lookup succeeds, Add keeps entries in _staging, and Start drains them into
 * the group in the order they were queued.
 */
using System.Collections.Concurrent;
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    // Drives the Cinemachine Target Group component attached here. Members added
    // before Start() resolves the target group are kept in a staging queue and
    // applied once the group is available.
    public class CameraTargetGroupProvider : StrictMonoBehaviour
    {
        readonly ConcurrentQueue<CinemachineTargetGroup.Target> _staging = new ConcurrentQueue<CinemachineTargetGroup.Target>();
        
        CinemachineTargetGroup _group;
        
        protected override void Start()
        {
            _group = this.GetComponent<CinemachineTargetGroup>();
            // Without a sibling target group, Start stops here. Staged entries stay queued, and
            // later Add calls keep queuing because _group remains null.
            if (_group == null)
            {
                return;
            }

            while (_staging.TryDequeue(out var target))
            {
                _group.AddMember(target.Object, target.Weight, target.Radius);
            }
        }

        public void Add(Transform t, float weight, float radius)
        {
            if (_group == null)
            {
                _staging.Enqueue(new CinemachineTargetGroup.Target
                {
                    Object = t, 
                    Weight = weight, 
                    Radius = radius 
                });
                return;
            }
            _group.AddMember(t, weight, radius);
        }

        public void Remove(Transform t)
        {
            // Before Start resolves the group this does nothing, and an entry already staged for t
            // is still added when Start drains the queue.
            _group?.RemoveMember(t);
        }

        protected override void OnDestroy()
        {
            // Empties the group's target list when this component is destroyed.
            _group?.Targets?.Clear();
        }
    }
}
