namespace IF.Unity.Avatar.Scripts
{
    using Autohand;
    using IF.Unity.Spatial.Scripts;
    using UnityEngine;

    /// <summary>
    /// Script attached to every xr model (XR_Simple etc)
    /// Implements XR armature control details
    /// Related to XrModelProvider.cs
    /// </summary>
    public class XrArmatureControl : SimpleTransient
    {
        private AutoHandPlayer playerBody;

        /// <summary>
        /// Does not call base.Start, so any base-class setup there is skipped for XR armatures.
        /// </summary>
        protected override void Start()
        {
            this.playerBody = AutoHandExtensions.CanFindObjectOfType<AutoHandPlayer>(false);
        }

        // XR avatars have no interactivity toggle.
        public void SetInteractive(bool isInteractive = true) { }

        public override void Teleport(Vector3 position, Quaternion rotation, Transform entry, Transform exit)
        {
            // Entry and exit are ignored; the Auto Hand player body is moved directly, bypassing
            // the base teleport and its arrival drop.
            this.playerBody.SetPosition(position, rotation);
        }
    }
}
