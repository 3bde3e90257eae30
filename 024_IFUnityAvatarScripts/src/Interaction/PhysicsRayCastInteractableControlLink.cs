using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace IF.Unity.Avatar.Scripts.Interaction
{
    /// <summary>
    /// Picking pipeline for interactable objects AND the hit source consumed by
    /// <see cref="CenterScreenReticle"/>.
    ///
    /// Each frame the link casts one ray from the camera through the mouse position (or the
    /// screen centre while the gamepad is active), stores the full, distance-sorted hit set in
    /// <see cref="LastHits"/>, and resolves its tap/hover target nearest-first. An optional
    /// occlusion probe (<see cref="OccluderLayers"/>) refuses candidates hidden behind closer
    /// solid geometry.
    ///
    /// Taps are driven by <see cref="TapAction"/>, so every device wired to that action taps
    /// through the same code path. <see cref="IsGamepadActive"/> compares the last update time
    /// of the current gamepad and mouse to tell which one the user touched last.
    /// </summary>
    public class PhysicsRayCastInteractableControlLink : StrictMonoBehaviour, IUpdateBehaviour, IDrawGizmosBehaviour
    {
        #region Events

        /// <summary>
        /// Events go through these subjects to the handlers subscribed in Awake. The subscriptions
        /// are disposed together with this component.
        /// </summary>
        private readonly Subject<GameObject> _rayTap = new Subject<GameObject>();
        private readonly Subject<GameObject> _rayHover = new Subject<GameObject>();
        private readonly Subject<GameObject> _rayHoverOff = new Subject<GameObject>();

        #endregion

        [Tooltip("Layers which are ignored by ray cast logic, i.e. not considered for hovers.")]
        public LayerMask IgnoredLayers;

        [Tooltip("OPT-IN occlusion. Layers listed here BLOCK picking: if anything solid on one of these layers stands between the camera and a candidate, the tap is refused, because the user cannot see the thing they would be tapping. Transparent surfaces (glass) never block. EMPTY (the default) disables occlusion entirely and picking behaves exactly as it always has. Deliberately separate from IgnoredLayers - do not reuse that mask, and do not tick a layer that carries bulk scenery the design expects taps to pass through.")]
        public LayerMask OccluderLayers;

        [Tooltip("Tap action. Bind to PrimaryPointerButtonPress (UI map). Drives tap dispatch " +
                 "from any device wired to that action - LMB / XR trigger / gamepad RT.")]
        public InputActionReference TapAction;

        /// <summary>The most recent frame's full, distance-sorted (nearest first) hit set.</summary>
        public IReadOnlyList<RaycastHit> LastHits => _lastHits;

        /// <summary>True when a gamepad exists and was updated more recently than the mouse.</summary>
        public static bool IsGamepadActive
        {
            get
            {
                Gamepad gamepad = Gamepad.current;
                Mouse mouse = Mouse.current;
                if (gamepad == null)
                {
                    // With no gamepad connected, the mouse path is always used.
                    return false;
                }

                if (mouse == null)
                {
                    // A gamepad with no mouse is always treated as active.
                    return true;
                }

                // Strict comparison: when both update times are equal, the mouse wins.
                return gamepad.lastUpdateTime > mouse.lastUpdateTime;
            }
        }

        private UnityEngine.GameObject _target;
        private Ray _lastRay;

        // Renderer.renderQueue upper bound of the geometry pass (Geometry 2000, AlphaTest 2450,
        // GeometryLast 2500). Queues above it are see-through and never block picking.
        private const int GeometryLastQueue = 2500;

        /// <summary> Physics.RaycastNonAlloc-filled scratch; grows (doubling) when a ray saturates it. </summary>
        private RaycastHit[] _hitBuffer = new RaycastHit[64];

        /// <summary>Nearest-first view of the most recent frame; cleared and repopulated each frame.</summary>
        private readonly List<RaycastHit> _lastHits = new List<RaycastHit>(64);

        /// <summary>Dedicated probe scratch for the opt-in occlusion check; grows (doubling) when saturated.</summary>
        private RaycastHit[] _occluderBuffer = new RaycastHit[8];

        protected override void Awake()
        {
            _rayTap.AsObservable().Subscribe(OnHandTap).DisposeWith(this);
            _rayHover.AsObservable().Subscribe(OnHandHover).DisposeWith(this);
            _rayHoverOff.AsObservable().Subscribe(OnHandHoverOff).DisposeWith(this);
        }

        public void Update()
        {
            // Hover resolves first, so a tap pressed this frame goes to the target chosen by this
            // frame's ray.
            UpdateHover();

            bool mouse = TapAction != null && TapAction.action != null && TapAction.action.WasPressedThisFrame();
            if (_target != null && mouse)
            {
                _rayTap.OnNext(_target);
            }
        }

        private void UpdateHover()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null)
            {
                return;
            }

            // The ray starts at the screen centre while the gamepad is active or no mouse exists.
            // For example, 1920x1080 gives (960, 540).
            Vector2 mouse = IsGamepadActive || Mouse.current == null
                ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)
                : Mouse.current.position.ReadValue();

            Ray screenPointToRay = cam.ScreenPointToRay(mouse);
            int hitCount = RaycastAllSorted(screenPointToRay);
            _lastRay = screenPointToRay;

            // Publish the nearest-first hit set for CenterScreenReticle.
            _lastHits.Clear();
            // Only the first hitCount entries are valid. Entries past that are leftovers from
            // earlier casts.
            for (int i = 0; i < hitCount; i++)
            {
                _lastHits.Add(_hitBuffer[i]);
            }

            // Release the current hover target once this frame's ray no longer hits any of its
            // colliders.
            if (_target != null)
            {
                // The comparison is per InteractableControl, so sliding between child colliders of
                // one control keeps the hover.
                InteractableControl sticky = _target.GetComponentInParent<InteractableControl>();
                if (sticky != null)
                {
                    bool stillHit = false;
                    for (int i = 0; i < hitCount; i++)
                    {
                        if (_hitBuffer[i].collider.GetComponentInParent<InteractableControl>() == sticky)
                        {
                            stillHit = true;
                            break;
                        }
                    }

                    if (!stillHit)
                    {
                        _rayHoverOff.OnNext(_target);
                        _target = null;
                    }
                }
            }

            // An empty ray releases any held target and stops.
            if (hitCount == 0)
            {
                Debug.DrawRay(screenPointToRay.origin, screenPointToRay.direction * 100, Color.red);

                if (_target == null)
                {
                    return;
                }

                _rayHoverOff.OnNext(_target);
                _target = null;
                return;
            }

            // Resolve the nearest interactable candidate. If it is hidden behind closer solid
            // geometry, nothing is hovered this frame.
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _hitBuffer[i];
                Debug.DrawRay(screenPointToRay.origin, screenPointToRay.direction * hit.distance, Color.green);
                InteractableControl control = hit.collider.GetComponentInParent<InteractableControl>();
                if (control == null)
                {
                    continue;
                }

                GameObject result = control.gameObject;
                if (IsOccluded(screenPointToRay, hit.distance))
                {
                    if (_target != null)
                    {
                        _rayHoverOff.OnNext(_target);
                        _target = null;
                    }

                    return;
                }

                // Hitting the same target again fires no repeated hover event.
                if (_target == result)
                {
                    return;
                }

                if (_target != null)
                {
                    // Release the previous object before claiming the new one.
                    _rayHoverOff.OnNext(_target);
                }

                _rayHover.OnNext(result);
                _target = result;
                return;
            }
        }

        /// <summary>
        /// Raycasts all layers except <see cref="IgnoredLayers"/> and populates
        /// <see cref="_hitBuffer"/>[0..return] ordered nearest-first.
        /// </summary>
        private int RaycastAllSorted(Ray ray)
        {
            // The complement of the ignore mask. An empty IgnoredLayers makes the ray test every
            // layer.
            int mask = ~IgnoredLayers.value;
            int count = Physics.RaycastNonAlloc(ray, _hitBuffer, float.MaxValue, mask);
            // A full buffer may have dropped hits, so capacity doubles (64, 128, 256) and the cast
            // repeats until some room is left.
            while (count == _hitBuffer.Length)
            {
                _hitBuffer = new RaycastHit[_hitBuffer.Length * 2];
                count = Physics.RaycastNonAlloc(ray, _hitBuffer, float.MaxValue, mask);
            }

            // RaycastNonAlloc returns hits in no guaranteed order. Only the filled range is
            // sorted.
            System.Array.Sort(_hitBuffer, 0, count, ByDistance);

            return count;
        }

        private static readonly IComparer<RaycastHit> ByDistance = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

        /// <summary>
        /// Slack subtracted from the occlusion probe's reach so a candidate's own collider can
        /// never be reported as occluding itself.
        /// </summary>
        [Tooltip("Slack subtracted from the occlusion probe so a candidate's own surface cannot block itself.")]
        public float OcclusionSkin = 0.01f;

        /// <summary>
        /// Whether a material with the given render queue lies above the geometry pass, i.e.
        /// is see-through and lets taps pass.
        /// </summary>
        public static bool PassesTaps(int renderQueue)
        {
            // Strictly greater: queue 2500 still blocks, while 2501 and up, such as Transparent at
            // 3000, let taps through.
            return renderQueue > GeometryLastQueue;
        }

        /// <summary>
        /// Given per-submesh index ranges (the shape of
        /// <c>Mesh.GetSubMesh(i).indexStart/indexCount</c>), returns the submesh
        /// <paramref name="triangleIndex"/> lands in, or -1 when none covers it.
        /// </summary>
        public static int SubMeshOfTriangle(int triangleIndex, IReadOnlyList<(int indexStart, int indexCount)> subMeshes)
        {
            // Triangle n starts at index 3n. For example, triangle 5 gives 15, which falls in a
            // submesh with indexStart 12 and indexCount 6.
            int vertexIndex = triangleIndex * 3;
            for (int i = 0; i < subMeshes.Count; i++)
            {
                // The range is half-open: indexStart is included and indexStart + indexCount is
                // not.
                if (vertexIndex >= subMeshes[i].indexStart && vertexIndex < subMeshes[i].indexStart + subMeshes[i].indexCount)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether anything solid on an <see cref="OccluderLayers"/> layer stands between the
        /// ray's origin and <paramref name="targetDistance"/>. Inert (returns false before any
        /// physics query) while <see cref="OccluderLayers"/> is empty, which is the default.
        /// </summary>
        private bool IsOccluded(Ray ray, float targetDistance)
        {
            if (OccluderLayers.value == 0)
            {
                return false;
            }

            // A hit closer than the skin leaves no reach. For example, a distance of 0.005 with a
            // skin of 0.01 is never occluded.
            float reach = targetDistance - OcclusionSkin;
            if (reach <= 0f)
            {
                return false;
            }

            // Trigger colliders are ignored, so volumes on occluder layers never block.
            int hitCount = Physics.RaycastNonAlloc(ray, _occluderBuffer, reach, OccluderLayers, QueryTriggerInteraction.Ignore);
            while (hitCount == _occluderBuffer.Length)
            {
                _occluderBuffer = new RaycastHit[_occluderBuffer.Length * 2];
                hitCount = Physics.RaycastNonAlloc(ray, _occluderBuffer, reach, OccluderLayers, QueryTriggerInteraction.Ignore);
            }

            for (int i = 0; i < hitCount; i++)
            {
                // Any single solid hit within reach occludes. See-through hits are skipped.
                if (!IsSeeThrough(_occluderBuffer[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the surface the ray hit renders above the geometry pass. Keyed off the
        /// material's render queue; for multi-submesh mesh colliders the material of the
        /// submesh holding the hit triangle decides. No renderer, or no resolvable material,
        /// counts as solid.
        /// </summary>
        private static bool IsSeeThrough(RaycastHit hit)
        {
            // Only a Renderer on the collider's own GameObject is read.
            Renderer renderer = hit.collider.GetComponent<Renderer>();
            if (renderer == null)
            {
                return false;
            }

            Material[] materials = renderer.sharedMaterials;
            // A single material decides regardless of which triangle was hit.
            if (materials.Length == 1)
            {
                return materials[0] != null && PassesTaps(materials[0].renderQueue);
            }

            // Multi-submesh: read the triangle the ray actually hit, not a fixed submesh index.
            if (hit.collider is MeshCollider meshCollider && meshCollider.sharedMesh != null && hit.triangleIndex >= 0)
            {
                Mesh mesh = meshCollider.sharedMesh;

                var subMeshes = new (int indexStart, int indexCount)[mesh.subMeshCount];
                for (int s = 0; s < subMeshes.Length; s++)
                {
                    SubMeshDescriptor subMesh = mesh.GetSubMesh(s);
                    subMeshes[s] = (subMesh.indexStart, subMesh.indexCount);
                }

                int subMeshIndex = SubMeshOfTriangle(hit.triangleIndex, subMeshes);
                // A submesh index beyond the material list falls through to solid.
                if (subMeshIndex >= 0 && subMeshIndex < materials.Length)
                {
                    return materials[subMeshIndex] != null && PassesTaps(materials[subMeshIndex].renderQueue);
                }
            }

            return false;
        }

        public void OnDrawGizmos()
        {
            // Scene-view debug only, but still called every editor frame -- wrap defensively
            // so a Gizmos quirk can't spam exceptions into the editor console.
            try
            {
                if (_lastHits.Count == 0)
                {
                    return;
                }

                foreach (RaycastHit hit in _lastHits)
                {
                    // Blue marks hits belonging to an interactable and orange marks all others,
                    // matching the reticle's meaning.
                    Gizmos.color = hit.collider.gameObject.GetComponentInParent<InteractableControl>() != null
                        ? Color.blue
                        : Color.orange;
                    Gizmos.DrawSphere(hit.point, 0.25f);
                }
            }
            catch (Exception) {}
        }

        #region PrivateMethods

        private void FireIfApplicable(GameObject obj, Action<InteractableControl> action)
        {
            InteractableControl imc = obj.GetComponentInParent<InteractableControl>();
            // Disabled controls receive no events, yet the link still tracks them as the hover
            // target.
            if (imc != null && imc.EnabledEx)
            {
                action.Invoke(imc);
            }
        }

        private void OnHandTap(GameObject t)
        {
            FireIfApplicable(t, control => control.FireTap());
        }

        private void OnHandHover(GameObject t)
        {
            FireIfApplicable(t, control => control.FireHover());
        }

        private void OnHandHoverOff(GameObject t)
        {
            FireIfApplicable(t, control => control.FireHoverOff());
        }

        #endregion
    }
}
