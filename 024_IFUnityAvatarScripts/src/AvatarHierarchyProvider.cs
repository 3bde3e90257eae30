namespace IF.Unity.Avatar.Scripts
{
    using System.Reactive.Subjects;
    using IF.Unity.Engine.Scripts;
    using UnityEngine;

    /// <summary>
    /// Publishes the armature the local player currently drives (null until one is spawned).
    /// </summary>
    public class AvatarHierarchyProvider : StrictMonoBehaviour
    {
        public BehaviorSubject<GameObject> ActiveArmature { get; } = new BehaviorSubject<GameObject>(null);
    }
}
