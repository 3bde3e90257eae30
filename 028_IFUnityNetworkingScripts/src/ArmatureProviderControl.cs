/*
 * Holds the armature prefab variants and exposes the one at DefaultArmatureVariantIndex as the
 * current avatar variant.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Networking.Scripts
{
    public class ArmatureProviderControl : StrictMonoBehaviour
    {
        public GameObject[] ArmatureVariants;

        public bool OverrideArmatureSelection;

        /// <summary>
        /// CurrentAvatarVariant reads ArmatureVariants at this index directly, so it must be in
        /// range; with two variants, only 0 or 1 work.
        /// </summary>
        public int DefaultArmatureVariantIndex;

        /// <summary>
        /// Gets the selected avatar variant.
        /// </summary>
        public GameObject CurrentAvatarVariant => ArmatureVariants[DefaultArmatureVariantIndex];

        /// <inheritdoc />
        protected override void OnEnable()
        {
            base.OnEnable();
        }
    }
}
