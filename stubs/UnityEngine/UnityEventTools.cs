// Stand-in for the Unity editor's UnityEditor.Events.UnityEventTools: what the inspector does when a call is added to
// an event on a prefab (a persistent call, kept by the asset and re-targeted on each copy). Scenes composed in code use it.
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        /// <summary>Adds <paramref name="call"/> (a method of a scene object or component) as a persistent call.</summary>
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call)
            => unityEvent.Persistent.Add(((UnityEngine.Object)call.Target, call.Method));
    }
}
