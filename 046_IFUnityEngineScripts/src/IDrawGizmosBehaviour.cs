/*
 * Declares OnDrawGizmos publicly, making Unity's gizmo-drawing message an explicit contract.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public interface IDrawGizmosBehaviour
    {
        void OnDrawGizmos();
    }
}
