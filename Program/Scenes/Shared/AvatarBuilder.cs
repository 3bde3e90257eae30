using System.Linq;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Avatar.Scripts.Interaction;
using IF.Unity.Networking.Scripts;
using JohnStairs.RCC.Character.Motor;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Program.Scenes.Shared
{
    /// <summary>
    /// The player's avatar as the Lobby and Grid scenes spawn it: the avatar and armature prefabs, the spawner with
    /// its armature provider, and the pointer picking of interactables with its reticle.
    /// </summary>
    public static class AvatarBuilder
    {
        public static readonly string[] VariantNames = { "ThreeD_Capsule", "ThreeD_Stickman" };

        /// <summary>An armature variant: the RCC motor on a character capsule (feet at the pivot), the armature
        /// control, the player, and a humanoid model whose Head bone carries the audio listener.</summary>
        public static GameObject ArmaturePrefab(string name)
        {
            using (Engine.Assets())
            {
                var armature = new GameObject(name, typeof(CharacterController), typeof(ThreeDArmatureControl), typeof(AvatarPlayer));
                // The step clears the facility platforms, which stand half a unit above the ground.
                var body = armature.GetComponent<CharacterController>();
                (body.center, body.stepOffset) = (Vector3.up, 0.5f);
                armature.GetComponent<RPGMotorMMO>().GroundedTolerance = 0.5f;
                var model = new GameObject("Model", typeof(Animator));
                model.transform.SetParent(armature.transform, false);
                model.GetComponent<Animator>().isHuman = true;
                var head = new GameObject(HumanBodyBones.Head.ToString(), typeof(AudioListener));
                head.transform.SetParent(model.transform, false);
                head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
                return armature;
            }
        }

        /// <summary>The avatar root: the manager and the container the armature variant goes into.</summary>
        public static GameObject AvatarPrefab()
        {
            using (Engine.Assets())
            {
                var avatar = new GameObject("Avatar", typeof(AvatarManagerControl));
                var container = new GameObject("ThreeD");
                container.transform.SetParent(avatar.transform, false);
                avatar.GetComponent<AvatarManagerControl>().ThreeDArmatureContainer = container;
                return avatar;
            }
        }

        /// <summary>The spawner at the given pose with the armature provider (variant chosen by index) and the
        /// hierarchy provider; the avatar spawns when the spawner wakes.</summary>
        public static PlayerSpawner Build(Vector3 position, Quaternion rotation, int variant = 0)
        {
            using var wiring = Engine.Deferred();
            var providers = new GameObject("AvatarProviders", typeof(ArmatureProviderControl), typeof(AvatarHierarchyProvider));
            var armatures = providers.GetComponent<ArmatureProviderControl>();
            armatures.ArmatureVariants = VariantNames.Select(ArmaturePrefab).ToArray();
            armatures.DefaultArmatureVariantIndex = variant;
            var spawner = new GameObject("PlayerSpawner", typeof(PlayerSpawner));
            spawner.transform.SetPositionAndRotation(position, rotation);
            spawner.GetComponent<PlayerSpawner>().Avatar = AvatarPrefab();
            return spawner.GetComponent<PlayerSpawner>();
        }

        /// <summary>Pointer picking (taps on the left mouse button) and the gamepad reticle on the given canvas.</summary>
        public static PhysicsRayCastInteractableControlLink Picking(Transform canvas)
        {
            using var wiring = Engine.Deferred();
            var link = new GameObject("Picking", typeof(PhysicsRayCastInteractableControlLink)).GetComponent<PhysicsRayCastInteractableControlLink>();
            var tap = new InputAction("Tap", InputActionType.Button, "<Mouse>/leftButton");
            tap.Enable();
            link.TapAction = InputActionReference.Create(tap);
            var reticle = new GameObject("Reticle", typeof(RectTransform), typeof(Image), typeof(CenterScreenReticle));
            reticle.transform.SetParent(canvas, false);
            reticle.GetComponent<CenterScreenReticle>().ReticleImage = reticle.GetComponent<Image>();
            return link;
        }
    }
}
