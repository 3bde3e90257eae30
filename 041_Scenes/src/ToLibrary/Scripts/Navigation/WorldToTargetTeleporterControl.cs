/*
 * Adds a console command "port <CommandName>" that moves this object next to Target. The
 * transition camera then animates from the camera's previous pose, and the Teleporter prefab is
 * spawned as a child at the arrival point.
 */
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.Console.Scripts;
using McMaster.Extensions.CommandLineUtils;
using UnityEngine;
namespace ToLibrary.Scripts.Navigation
{
    public class WorldToTargetTeleporterControl : MonoBehaviour
    {
        public Camera DefaultCamera;
        public TransitionCameraControl TransitionCamera;
        public string CommandName;
        public string CommandDescription;
        public GameObject Teleporter;
        public GameObject Target;
        public ConsoleApplicationControl ConsoleApplication;
        void Start()
        {
            // Registration happens in Start, so ConsoleApplication must be assigned and its
            // Application ready by then.
            ConsoleApplication.Application.ChildCommand("port", portcmd =>
            {
                portcmd.Description = "Ports to a location";
                portcmd.ChildCommand(CommandName, childCmd =>
                {
                    childCmd.Description = CommandDescription;
                    childCmd.OnExecute(() =>
                    {
                        PortToTarget();
                        // Returning 0 reports success as the command's exit code.
                        return 0;
                    });
                });
            });
        }
        void Update()
        {
        }
        void PortToTarget()
        {
            Debug.Log($"Teleporting to {Target.transform.position}");
            var currentCamera = DefaultCamera.transform;
            // Read before the move, so the transition starts from where the camera was.
            var defaultPosition = currentCamera.position;
            var defaultRotation = currentCamera.rotation;
            // Lands offset by one unit on every axis, facing the way the target faces: a target at
            // (10, 0, 5) puts the object at (11, 1, 6).
            gameObject.transform.SetPositionAndRotation(Target.transform.position + Vector3.one, Target.transform.rotation);
            TransitionCamera.Transition(defaultPosition, defaultRotation, DefaultCamera.transform, DefaultCamera, null);
            // The prefab is parented to this object, so it follows later moves.
            Instantiate(Teleporter, gameObject.transform.position, Quaternion.identity, gameObject.transform);
        }
    }
}
