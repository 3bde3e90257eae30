/*
 * Declares FixedUpdate publicly, making Unity's fixed-timestep message an explicit contract.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public interface IFixedUpdateBehaviour
    {
        void FixedUpdate();
    }
}
