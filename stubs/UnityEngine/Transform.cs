// Stand-in for the Unity engine: Transform hierarchy with local/world position, rotation and scale, and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        // The world matrix and its inverse, kept until this transform or a parent moves; a transform without one has none below it.
        private Matrix4x4? _world, _worldInverse;
        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; Moved(); } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value; Moved(); } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; Moved(); } }
        /// <summary>
        /// hasChanged is only a stored flag here, so moving the transform never sets it, whereas
        /// Unity sets it to true on any change of position, rotation or scale.
        /// </summary>
        public bool hasChanged { get; set; }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        internal IReadOnlyList<Transform> Children => _children;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? gameObject.SceneData?.Roots.IndexOf(gameObject) ?? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here, unlike Unity, which reorders the scene's root
            // objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Max(0, Math.Min(index, _parent._children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null); }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        internal void Detach() { _parent?._children.Remove(this); _parent = null; Moved(); }

        private void Moved()
        {
            if (_world == null) return;
            _world = _worldInverse = null;
            foreach (var c in _children) c.Moved();
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("A transform cannot be parented to its own child.");
            var pos = position; var rot = rotation; var scale = lossyScale;
            var wasActive = gameObject.activeInHierarchy;
            if (_parent != null) _parent._children.Remove(this);
            else gameObject.SceneData?.Roots.Remove(gameObject);
            _parent = p;
            Moved();
            if (p != null)
            {
                p._children.Add(this);
                gameObject.MoveToScene(p.gameObject.SceneData);
            }
            else gameObject.SceneData?.Roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            var isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) Engine.ActivityChanged(gameObject, isActive);
        }

        private static float Div(float a, float b) => b == 0 ? a : a / b;

        public Matrix4x4 localToWorldMatrix
            => _world ??= (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => _worldInverse ??= localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space relativeTo) => position += relativeTo == Space.Self ? TransformDirection(t) : t;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target != null) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        /// <summary>A change sends OnRectTransformDimensionsChange to the components of this object, like the engine.</summary>
        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set
            {
                if (_sizeDelta == value) return;
                _sizeDelta = value;
                foreach (var c in gameObject.GetComponents<Component>()) StandIn.Messages.Send(c, "OnRectTransformDimensionsChange");
            }
        }
        /// <summary>
        /// Taken straight from localPosition here, while Unity measures it from the anchor
        /// reference point, so the two differ unless that point is the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        /// <summary>
        /// offsetMin and offsetMax are stored on their own here, while in Unity they are derived
        /// from anchoredPosition and sizeDelta and update them when set.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect
        {
            get
            {
                var size = sizeDelta;
                if (parent is RectTransform p)
                {
                    var ps = p.rect.size;
                    size += new Vector2((anchorMax.x - anchorMin.x) * ps.x, (anchorMax.y - anchorMin.y) * ps.y);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
            => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        /// <summary>
        /// Ignores the inset and which edge is named, and leaves the anchors alone, only setting
        /// the size on that axis; Unity also moves the anchors to that edge and places the rect at
        /// the inset.
        /// </summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
            => SetSizeWithCurrentAnchors(edge == Edge.Left || edge == Edge.Right ? Axis.Horizontal : Axis.Vertical, size);
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
    }
}
