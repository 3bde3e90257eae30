// Stand-in for the Unity engine's Instantiate: clones a GameObject tree with its components and their serialized
// field values; references into the cloned tree point at the clones, others stay as they were.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (Object.IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject cloneRoot;
            using (Engine.Deferred())
            {
                using (Engine.Assets()) cloneRoot = CloneTree(sourceRoot, map);
                cloneRoot.name = sourceRoot.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
                var t = cloneRoot.transform;
                var st = sourceRoot.transform;
                if (t is RectTransform rt && st is RectTransform srt)
                {
                    rt.anchorMin = srt.anchorMin; rt.anchorMax = srt.anchorMax; rt.pivot = srt.pivot; rt.sizeDelta = srt.sizeDelta;
                }
                cloneRoot.MoveToScene(parent != null ? parent.gameObject.SceneData : Engine.SceneForNewObjects);
                if (parent != null) t.SetParent(parent, worldPositionStays);
                if (pose.HasValue) { t.position = pose.Value.pos; t.rotation = pose.Value.rot; }
                if (cloneRoot.activeInHierarchy) Engine.ActivityChanged(cloneRoot, true);
            }
            var result = map.TryGetValue(original, out var mapped) ? mapped : cloneRoot;
            return (Object)result;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var types = source.Components.Any(c => c is RectTransform) ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var clone = new GameObject(source.name, types) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) clone.SetActive(false);
            map[source] = clone;
            var t = clone.transform; var st = source.transform;
            map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (t is RectTransform rt && st is RectTransform srt)
            {
                rt.anchorMin = srt.anchorMin; rt.anchorMax = srt.anchorMax; rt.pivot = srt.pivot; rt.sizeDelta = srt.sizeDelta;
            }
            foreach (var c in source.Components.Where(c => !(c is Transform) && !c.Destroyed))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                clone.Components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                map[c] = copy;
            }
            foreach (Transform child in st)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.transform.SetParent(t, false);
            }
            return clone;
        }

        /// <summary>
        /// Auto-property backing fields are skipped even with [field: SerializeField], which Unity
        /// does serialize, though CopyFields still copies every writable field declared in
        /// UnityEngine or TMPro namespaces.
        /// </summary>
        private static bool Serialized(FieldInfo f)
            => !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true))
               && !f.Name.Contains("k__BackingField");

        internal static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (var type = source.GetType(); type != null && type != typeof(Component) && type != typeof(Object) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) || (type.Namespace?.StartsWith("UnityEngine") == true || type.Namespace?.StartsWith("TMPro") == true) && !f.IsInitOnly)
                        f.SetValue(target, Map(f.GetValue(source), map));
        }

        private static object Map(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case UnityEventBase e:
                    var events = (UnityEventBase)Activator.CreateInstance(e.GetType());
                    foreach (var (target, method) in e.Persistent) events.Persistent.Add(((Object)Map(target, map), method));
                    return events;
                case Array a:
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (var i = 0; i < a.Length; i++) copy.SetValue(Map(a.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Map(item, map));
                    return newList;
            }
            var t = value.GetType();
            // Structs are returned as they are, so object references inside a serializable struct
            // still point into the original tree, where Unity remaps them to the clones.
            if (t.IsPrimitive || t.IsEnum || t.IsValueType) return value;
            if (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var clone = Activator.CreateInstance(t, true);
                CopyFields(value, clone, map);
                return clone;
            }
            // Values that do not qualify, such as dictionaries or instances of classes without
            // [Serializable], end up shared by the original and the clone, while Unity does not
            // copy such fields at all and leaves the clone's own value.
            return value;
        }
    }
}
