using IF.Unity.Camera.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Service-map camera-target provider. The navigator's per-child
    /// resolution (CameraTargetGroupProvider.ResolveTargetsAsync) already
    /// covers what a service map offers: the system marker is the
    /// container's OWN CameraTarget (role-system) — supported here — and a
    /// service node's auto-added CameraTarget is skipped by the ambient
    /// filter below. Nodes and edges stay individually reachable through
    /// the inspector component override (#5386 §1), declared on
    /// Process.prefab.
    /// </summary>
    public class ServiceCameraTargetGroupProvider : CameraTargetGroupProvider
    {
        // Inherited defaults are exactly what a service map wants; the
        // subclass exists so the object hierarchy IS the policy (#5344).
    }
}
