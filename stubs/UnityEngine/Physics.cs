// Stand-in for the Unity engine: the physics queries (Raycast, OverlapSphere, OverlapBox) answered by plain geometry
// against the box, sphere, capsule, character-controller and mesh-bounds colliders that exist in the scene; trigger
// messages (OnTriggerEnter/Exit) from overlaps once per frame; Rigidbody holding its values (no simulation, no gravity);
// CharacterController moved by Move (stepping onto low colliders, stopped by higher ones); Animator as a small state
// machine of named states and triggers; AnimationCurve; Gizmos (draws nothing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public int triangleIndex { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(int, int)> IgnoredLayerPairs = new HashSet<(int, int)>();

        /// <summary>Whether contacts (trigger messages) between the two layers are ignored; queries are not affected, as in the engine.</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("Layer numbers must be between 0 and 31.");
            var pair = (Math.Min(layer1, layer2), Math.Max(layer1, layer2));
            if (ignore) IgnoredLayerPairs.Add(pair); else IgnoredLayerPairs.Remove(pair);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayerPairs.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));

        // Every collider made, in the order made (that of their instance IDs), so that a query need not walk every object.
        private static readonly List<Collider> Made = new List<Collider>();
        internal static void Add(Collider c) => Made.Add(c);

        /// <summary>The colliders of active objects in the loaded scenes, in instance-ID order, as FindObjectsByType gives them.</summary>
        internal static List<Collider> Live()
        {
            Made.RemoveAll(c => c.Destroyed);
            return Made.Where(c => c.gameObject != null && c.gameObject.activeInHierarchy && Engine.IsLoaded(c.gameObject.SceneData)).ToList();
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Live()
                .Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger));
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits.OrderBy(h => h.distance).First() : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (ColliderShape.Raycast(c, ray, out var d, out var n) && d <= maxDistance)
                    list.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = n, triangleIndex = -1 });
            return list.ToArray();
        }

        /// <summary>Fills results in no particular order, as the engine does; returns how many were written.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            var n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => (ColliderShape.ClosestPoint(c, position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, q);
            var n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var rotation = orientation == default ? Quaternion.identity : orientation;
            return Candidates(layerMask, q).Where(c => ColliderShape.OverlapsBox(c, center, halfExtents, rotation)).ToArray();
        }

        // ---- trigger messages -------------------------------------------------------------------------------------

        private static readonly HashSet<(Collider trigger, Collider other)> Touching = new HashSet<(Collider, Collider)>();

        /// <summary>Once per frame after FixedUpdate: OnTriggerEnter/OnTriggerExit for trigger pairs that began or
        /// ended overlapping. As in the engine, one of the two needs a Rigidbody or a CharacterController.</summary>
        internal static void SyncTriggers()
        {
            Touching.RemoveWhere(p => p.trigger == null || p.other == null);
            // Each collider's body, layer and world extent are read once a frame; only pairs whose extents meet get the exact test.
            var all = Live().Where(c => c.enabled)
                .Select(c => (collider: c, body: c.attachedRigidbody, layer: c.gameObject.layer, extent: ColliderShape.Extent(c))).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in all.Where(c => c.collider.isTrigger))
                foreach (var o in all)
                    if (o.collider != t.collider && !now.Contains((o.collider, t.collider)) && (o.body != null || t.body != null || o.collider is CharacterController || t.collider is CharacterController)
                        && (o.body == null || o.body != t.body) && !GetIgnoreLayerCollision(t.layer, o.layer) && t.extent.Intersects(o.extent)
                        && ColliderShape.Overlaps(t.collider, o.collider))
                        now.Add((t.collider, o.collider));
            // Only enter and exit are sent; unlike Unity, no OnTriggerStay comes while a pair
            // keeps overlapping.
            foreach (var p in Touching.Where(p => !now.Contains(p)).ToList()) { Touching.Remove(p); Notify(p.trigger, p.other, "OnTriggerExit"); }
            foreach (var p in now.Where(p => !Touching.Contains(p)).ToList()) { Touching.Add(p); Notify(p.Item1, p.Item2, "OnTriggerEnter"); }
        }

        private static void Notify(Collider a, Collider b, string message)
        {
            Send(a, b, message);
            Send(b, a, message);
        }

        private static void Send(Collider target, Collider other, string message)
        {
            if (target == null || other == null) return;
            var objects = new List<GameObject> { target.gameObject };
            if (target.attachedRigidbody != null && target.attachedRigidbody.gameObject != target.gameObject) objects.Add(target.attachedRigidbody.gameObject);
            foreach (var m in objects.SelectMany(g => g.GetComponents<MonoBehaviour>()).ToList())
                if (m != null && m.AwakeCalled) Messages.Send(m, message, other);
        }
    }

    /// <summary>The geometry behind the queries, per collider kind (world space).</summary>
    internal static class ColliderShape
    {
        private static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        private static bool Box(Collider c, out Vector3 center, out Vector3 size)
        {
            switch (c)
            {
                case BoxCollider b: center = b.center; size = b.size; return true;
                // A mesh collider counts as the box of its mesh bounds in every query and overlap,
                // where Unity tests its triangles or convex hull; with no mesh it becomes a
                // zero-size box at the object's origin, where Unity's collider without a mesh
                // touches nothing.
                case MeshCollider m when m.sharedMesh != null: center = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; return true;
                case MeshCollider _: center = Vector3.zero; size = Vector3.zero; return true;
            }
            center = size = default;
            return false;
        }

        /// <summary>A capsule as a segment and a radius (a sphere is a capsule of zero length).</summary>
        private static void Capsule(Collider c, out Vector3 a, out Vector3 b, out float r)
        {
            var t = c.transform;
            var s = t.lossyScale;
            switch (c)
            {
                case SphereCollider sp:
                    a = b = t.TransformPoint(sp.center);
                    r = sp.radius * MaxAbs(s);
                    return;
                case CapsuleCollider cap:
                    Segment(t, cap.center, cap.radius, cap.height, out a, out b, out r);
                    return;
                case CharacterController cc:
                    Segment(t, cc.center, cc.radius, cc.height, out a, out b, out r);
                    return;
            }
            a = b = t.position;
            r = 0f;
        }

        private static void Segment(Transform t, Vector3 center, float radius, float height, out Vector3 a, out Vector3 b, out float r)
        {
            var s = t.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            var half = Math.Max(0f, height * Math.Abs(s.y) * 0.5f - r);
            var c = t.TransformPoint(center);
            // The segment always lies along the transform's up axis, while Unity's CapsuleCollider
            // can also lie along X or Z through its direction setting.
            a = c + t.up * half;
            b = c - t.up * half;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public static Vector3 ClosestPoint(Collider c, Vector3 p)
        {
            var t = c.transform;
            if (Box(c, out var center, out var size))
            {
                var local = t.InverseTransformPoint(p) - center;
                var h = size * 0.5f;
                local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
                return t.TransformPoint(local + center);
            }
            Capsule(c, out var a, out var b, out var r);
            var q = OnSegment(a, b, p);
            var d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }

        public static bool Raycast(Collider c, Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            var t = c.transform;
            if (Box(c, out var center, out var size))
            {
                var o = t.InverseTransformPoint(ray.origin) - center;
                var dir = t.InverseTransformPoint(ray.origin + ray.direction) - center - o;
                var h = size * 0.5f;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                var axis = -1;
                for (var i = 0; i < 3; i++)
                {
                    float oi = o[i], di = dir[i], hi = h[i];
                    if (Math.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                    var t1 = (-hi - oi) / di;
                    var t2 = (hi - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axis = i; }
                    far = Math.Min(far, t2);
                }
                if (near > far || near < 0f || axis < 0) return false;
                var n = Vector3.zero;
                n[axis] = dir[axis] > 0 ? -1f : 1f;
                distance = near;
                normal = (t.rotation * n).normalized;
                return true;
            }
            Capsule(c, out var a, out var b, out var r);
            if (r <= 0f) return false;
            if ((OnSegment(a, b, ray.origin) - ray.origin).sqrMagnitude <= r * r) return false;
            // Marches the ray against the distance to the segment: exact for spheres and capsules up to a small epsilon.
            var travelled = 0f;
            // The march gives up after 256 steps or a million units, so a ray that grazes a sphere
            // or capsule closely can miss where Unity's exact test reports a hit.
            for (var i = 0; i < 256 && travelled < 1e6f; i++)
            {
                var p = ray.GetPoint(travelled);
                var gap = (OnSegment(a, b, p) - p).magnitude - r;
                if (gap < 1e-4f)
                {
                    distance = travelled;
                    normal = (p - OnSegment(a, b, p)).normalized;
                    return true;
                }
                travelled += gap;
            }
            return false;
        }

        /// <summary>A world box holding all that Overlaps can find of the collider (its bounds and its oriented shape), with a margin for rounding.</summary>
        public static Bounds Extent(Collider c)
        {
            Bounds extent;
            if (Box(c, out var center, out var size))
            {
                var m = c.transform.localToWorldMatrix;
                var h = size * 0.5f;
                var reach = new Vector3(
                    Math.Abs(m.m00 * h.x) + Math.Abs(m.m01 * h.y) + Math.Abs(m.m02 * h.z),
                    Math.Abs(m.m10 * h.x) + Math.Abs(m.m11 * h.y) + Math.Abs(m.m12 * h.z),
                    Math.Abs(m.m20 * h.x) + Math.Abs(m.m21 * h.y) + Math.Abs(m.m22 * h.z));
                extent = new Bounds(m.MultiplyPoint3x4(center), reach * 2f);
                var bounds = c.bounds;
                extent.Encapsulate(Vector3.Min(bounds.min, bounds.max));
                extent.Encapsulate(Vector3.Max(bounds.min, bounds.max));
            }
            else
            {
                Capsule(c, out var a, out var b, out var r);
                extent = default;
                extent.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
            }
            extent.Expand(0.02f);
            return extent;
        }

        public static bool Overlaps(Collider x, Collider y)
        {
            // Two box or mesh colliders meet when their world axis-aligned bounds do, so rotated
            // boxes can report trigger overlaps that Unity's exact oriented test would not.
            if (Box(x, out _, out _) && Box(y, out _, out _)) return x.bounds.Intersects(y.bounds);
            if (Box(x, out _, out _)) (x, y) = (y, x);
            Capsule(x, out var a, out var b, out var r);
            var p = (a + b) * 0.5f;
            // Four alternating closest-point steps only approximate the nearest pair, so a near
            // touch can be judged differently from Unity's exact test.
            for (var i = 0; i < 4; i++) p = OnSegment(a, b, ClosestPoint(y, p));
            return (ClosestPoint(y, p) - p).sqrMagnitude <= r * r;
        }

        public static bool OverlapsBox(Collider c, Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            var inverse = Quaternion.Inverse(rotation);
            Vector3 Clamp(Vector3 p)
            {
                var l = inverse * (p - center);
                return center + rotation * new Vector3(Mathf.Clamp(l.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(l.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(l.z, -halfExtents.z, halfExtents.z));
            }
            // Against a box or mesh collider the query box loses its rotation and the collider is
            // taken as its axis-aligned bounds, so results can differ from Unity's exact oriented
            // test.
            if (Box(c, out _, out _)) return new Bounds(center, halfExtents * 2f).Intersects(c.bounds);
            Capsule(c, out var a, out var b, out var r);
            var p = (a + b) * 0.5f;
            for (var i = 0; i < 4; i++) p = OnSegment(a, b, Clamp(p));
            return (Clamp(p) - p).sqrMagnitude <= r * r;
        }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    /// <summary>Holds its settings; nothing moves it (no simulation).</summary>
    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// The position changes at once, where Unity applies MovePosition at the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>A capsule collider moved by Move (no gravity): a solid collider the body above stepOffset comes to touch
    /// stops the move's horizontal part, ground under its centre up to stepOffset above the feet is stepped onto;
    /// velocity is the last move over its frame time.</summary>
    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }

        public CollisionFlags Move(Vector3 motion)
        {
            var from = transform.position;
            var step = Vector3.up * (stepOffset + skinWidth);
            var solids = Physics.Live().Where(c => c.enabled && !c.isTrigger && !c.transform.IsChildOf(transform)
                && !Physics.GetIgnoreLayerCollision(gameObject.layer, c.gameObject.layer)).ToList();
            var extents = solids.Select(ColliderShape.Extent).ToList();
            // What the body above the step height touches; what it touched before the move does not hold it.
            List<Collider> Above()
            {
                transform.position += step;
                var reach = ColliderShape.Extent(this);
                var touching = solids.Where((c, i) => reach.Intersects(extents[i]) && ColliderShape.Overlaps(this, c)).ToList();
                transform.position -= step;
                return touching;
            }
            var before = Above();
            transform.position += motion;
            var sides = Above().Except(before).Any();
            // A blocked move drops its whole horizontal part, with no sliding along the wall as in
            // Unity, and the vertical part is never stopped by colliders; only ground within the
            // step height under the centre lifts the body back up.
            if (sides) transform.position = from + Vector3.up * motion.y;
            var bottom = transform.TransformPoint(center) - Vector3.up * (height * 0.5f);
            var ledge = Physics.RaycastAll(new Ray(bottom + step, Vector3.down), step.y, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Where(h => solids.Contains(h.collider)).Select(h => h.point.y).DefaultIfEmpty(bottom.y).Max();
            if (ledge > bottom.y) transform.position += Vector3.up * (ledge - bottom.y);
            velocity = Time.deltaTime > 0f ? (transform.position - from) / Time.deltaTime : Vector3.zero;
            var feet = transform.TransformPoint(center) + Vector3.up * 0.01f - transform.up * (height * 0.5f);
            isGrounded = Physics.RaycastAll(new Ray(feet + Vector3.up * radius, Vector3.down), radius + skinWidth + 0.02f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(transform));
            // CollisionFlags.Above is never returned, unlike Unity, which reports hitting
            // something overhead.
            return (isGrounded ? CollisionFlags.Below : CollisionFlags.None) | (sides ? CollisionFlags.Sides : CollisionFlags.None);
        }

        /// <summary>
        /// Unlike Unity, no gravity is added and the y part of speed is kept rather than ignored.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
    }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LastBone = 55 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => shortNameHash == Animator.StringToHash(name);
    }

    /// <summary>The controller asset: its parameters, and the state it starts in and returns to after a clip.</summary>
    public class RuntimeAnimatorController : Object
    {
        /// <summary>
        /// Unity's RuntimeAnimatorController has no such members; the parameters, default state and
        /// clip length are set here directly on the controller.
        /// </summary>
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
        public string defaultState { get; set; } = "Idle";
        public float clipLength { get; set; } = 1f;
    }

    /// <summary>Plays no clips: a trigger that names a parameter moves to the state of that name for one clip length,
    /// then back to the default state. Humanoid bones are child transforms named after the bone.</summary>
    public class Animator : Behaviour
    {
        private readonly HashSet<string> _triggers = new HashSet<string>();
        private string _state;
        private float _stateUntil = float.PositiveInfinity;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; } = true;
        public bool isHuman { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? Array.Empty<AnimatorControllerParameter>();

        public static int StringToHash(string name)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var ch in name ?? "")
            {
                crc ^= ch;
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }

        private string State
        {
            get
            {
                if (Time.time >= _stateUntil || _state == null) { _state = runtimeAnimatorController?.defaultState; _stateUntil = float.PositiveInfinity; }
                if (runtimeAnimatorController != null)
                    foreach (var t in _triggers.ToList())
                    {
                        _triggers.Remove(t);
                        _state = t;
                        _stateUntil = Time.time + runtimeAnimatorController.clipLength;
                    }
                return _state;
            }
        }

        public void SetTrigger(string name)
        {
            if (parameters.Any(p => p.name == name && p.type == AnimatorControllerParameterType.Trigger)) _triggers.Add(name);
        }

        public void ResetTrigger(string name) => _triggers.Remove(name);
        /// <summary>
        /// The state switches at once, with no blend, and holds until a trigger or another
        /// CrossFade, where Unity blends over the given duration; IsInTransition below likewise
        /// always gives false, while Unity reports true during a blend.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) { _state = stateName; _stateUntil = float.PositiveInfinity; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var length = runtimeAnimatorController?.clipLength ?? 0f;
            var state = State;
            var loop = float.IsPositiveInfinity(_stateUntil);
            return new AnimatorStateInfo { shortNameHash = StringToHash(state), length = length, loop = loop, normalizedTime = loop || length <= 0f ? 0f : 1f - (_stateUntil - Time.time) / length };
        }
        public bool IsInTransition(int layerIndex) => false;
        public Transform GetBoneTransform(HumanBodyBones bone)
            => isHuman ? transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString()) : null;
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
    }

    /// <summary>Piecewise curve; EaseInOut gives the engine's smooth (zero-tangent) ease between two keys.</summary>
    [Serializable]
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        public Keyframe[] keys { get; set; }
        public int length => keys.Length;
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd)) { _linear = true };
        private bool _linear;

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (var i = 1; i < keys.Length; i++)
            {
                if (time > keys[i].time) continue;
                var a = keys[i - 1];
                var b = keys[i];
                var u = b.time == a.time ? 1f : (time - a.time) / (b.time - a.time);
                if (!_linear) u = u * u * (3f - 2f * u);
                return a.value + (b.value - a.value) * u;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }
}
