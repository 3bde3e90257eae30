/*
 * Declares OnTriggerExit, which receives the Collider that left this trigger.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public interface ITriggerExitBehaviour
    {
        void OnTriggerExit(Collider other);
    }
}
