/*
 * Declares OnTriggerEnter, which receives the Collider that entered this trigger.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public interface ITriggerEnterBehaviour
    {
        void OnTriggerEnter(Collider other);
    }
}
