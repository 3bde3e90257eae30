// Stand-in for the Unity engine: messages (Awake, Start, Update, ...) called by name on any visibility, like the engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine.StandIn
{
    public static class Messages
    {
        private static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> Cache = new ConcurrentDictionary<(Type, string, int), MethodInfo>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>The most derived method of that name (any visibility) taking that many arguments.</summary>
        public static MethodInfo Find(Type type, string name, int argCount = 0)
            => Cache.GetOrAdd((type, name, argCount), key =>
            {
                for (var t = key.Item1; t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var m in t.GetMethods(Flags))
                        if (m.Name == key.Item2 && m.GetParameters().Length == key.Item3 && !m.IsGenericMethodDefinition) return m;
                return null;
            });

        public static bool Has(Type type, string name) => Find(type, name) != null;

        public static void Send(Component target, string name, params object[] args)
        {
            if (Find(target.GetType(), name, args.Length) == null) return;
            var result = Invoke(target, name, args);
            if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            if (result is Task task) task.ContinueWith(t => Debug.LogException(t.Exception?.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>Calls the message; an exception is logged and does not stop the frame, as in the engine.</summary>
        public static object Invoke(object target, string name, object[] args)
        {
            var method = Find(target.GetType(), name, args.Length);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
                return null;
            }
        }
    }
}
