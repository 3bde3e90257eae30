namespace IF.Unity.Avatar.Scripts
{
    using UnityEngine;

    /// <summary>
    /// The player on an armature; told by the armature whether the local player drives it.
    /// </summary>
    public class AvatarPlayer : MonoBehaviour
    {
        public bool IsInteractive { get; set; } = true;
    }
}
