using System.Linq;
using System.Reflection;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.Scripts;
using IF.Unity.Companion.Scripts;
using IF.Unity.UI.Canvas.Scripts;
using UnityEngine;
using UnityEngine.StandIn;

namespace Program.Scenes.Shared
{
    /// <summary>
    /// The companion ("Boop") as a scene holds it: the robot model (animator, faces, body colour, mouths), the
    /// controller with its radial menu handing questions to the assistant and the chat, the follow behaviour with
    /// its props, and the autopilot.
    /// </summary>
    public static class CompanionBuilder
    {
        /// <summary>The robot's ten faces, by emotion index.</summary>
        public static readonly string[] Faces = { "Neutral", "Happy", "Sad", "Sleeping", "Wonder", "Death", "Disgust", "Evil", "Cry", "Love" };

        /// <summary>The clips the robot's animator controller answers to (triggers); it idles in "Motions".</summary>
        private static readonly string[] Clips =
        {
            "reset", "Hello", "Talk", "Win", "Laught", "Cry", "DontKnow", "LookingFor", "FallFront", "No", "Angry", "Jump",
            "Dance0", "Dance1", "Thumb", "Pointing", "Battle", "Block",
        };

        private const int CompanionLayer = 9;

        private static readonly Color[] BodyColors =
        {
            Color.white, Color.yellow, Color.blue, Color.gray, Color.cyan, Color.black, Color.green, Color.magenta,
            new Color(0.3f, 0.5f, 1f), Color.red,
        };

        /// <summary>The companion at <paramref name="position"/>; it follows the avatar the hierarchy provider publishes.
        /// <paramref name="pointsOfInterest"/> (an IPointOfInterestProvider) is what the autopilot tours.</summary>
        public static CompanionController Build(Vector3 position, AssistantController assistant, ChatSurfaceLauncher chat, MonoBehaviour pointsOfInterest = null)
        {
            using var wiring = Engine.Deferred();
            var menu = new GameObject("RadialMenu", typeof(RectTransform), typeof(RadialMenuControl)).GetComponent<RadialMenuControl>();
            var companion = new GameObject("Companion", typeof(SphereCollider), typeof(CompanionController), typeof(CompanionFollowAvatar), typeof(CompanionAutopilotControl),
                typeof(ToLibrary.Scripts.LayerCollisionControl)) { layer = CompanionLayer };
            companion.transform.position = position;
            // The collider is there to be tapped (the menu); the companion flies close to the avatar and must not stop it.
            companion.GetComponent<SphereCollider>().radius = 0.4f;
            var layers = companion.GetComponent<ToLibrary.Scripts.LayerCollisionControl>();
            (layers.Note, layers.Layer1, layers.Layer2) = ("The companion does not stop the avatar", CompanionLayer, 0);
            var controller = companion.GetComponent<CompanionController>();
            Model(companion.transform, controller);
            Wire(controller, "_menuComponent", menu);
            Wire(controller, "_assistant", assistant);
            Wire(controller, "_chatSurface", chat);
            Wire(companion.GetComponent<CompanionFollowAvatar>(), "_props", Props());
            Wire(companion.GetComponent<CompanionAutopilotControl>(), "_providerBehaviour", pointsOfInterest);
            return controller;
        }

        /// <summary>The robot: the animator, the eye and mouth sets (one child per face), the speaking mouth, the body colour.</summary>
        private static void Model(Transform companion, CompanionController controller)
        {
            var boop = new GameObject("Boop", typeof(Animator), typeof(MeshRenderer), typeof(EmotionChanger), typeof(CompanionColorManager));
            boop.transform.SetParent(companion, false);
            boop.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
            {
                defaultState = "Motions",
                parameters = Clips.Select(c => new AnimatorControllerParameter { name = c, type = AnimatorControllerParameterType.Trigger }).ToArray(),
            };
            var faces = boop.GetComponent<EmotionChanger>();
            faces.Eyes = FaceSet(boop.transform, "Eyes");
            faces.Mouths = FaceSet(boop.transform, "Mouths");
            var speech = new GameObject("SpeakingMouth");
            speech.transform.SetParent(boop.transform, false);
            speech.SetActive(false);
            var color = boop.GetComponent<CompanionColorManager>();
            color.BodyRenderers = new Renderer[] { boop.GetComponent<MeshRenderer>() };
            color.Colors = BodyColors;
            Wire(controller, "_mouthEmo", faces.Mouths[0].transform.parent.gameObject);
            Wire(controller, "_mouthSpeech", speech);
        }

        private static GameObject[] FaceSet(Transform model, string name)
        {
            var set = new GameObject(name).transform;
            set.SetParent(model, false);
            return Faces.Select(face =>
            {
                var go = new GameObject(face);
                go.transform.SetParent(set, false);
                go.SetActive(false);
                return go;
            }).ToArray();
        }

        /// <summary>What Boop summons in a prop skit: a phone he reads with a wondering face.</summary>
        private static CompanionController.CompanionProp[] Props()
        {
            using (Engine.Assets())
            {
                var phone = new GameObject("Phone", typeof(MeshRenderer));
                return new[]
                {
                    new CompanionController.CompanionProp { Prefab = phone, Scale = 0.3f, Face = CompanionEmotion.Wonder, AnimatorTrigger = "Talk", Lifetime = 4f },
                };
            }
        }

        /// <summary>Sets a serialized (inspector) field, as the scene file does before the component wakes.</summary>
        internal static void Wire(Component target, string field, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var f = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    f.SetValue(target, value);
                    return;
                }
            }

            throw new System.MissingFieldException(target.GetType().Name, field);
        }
    }
}
