// ConsumableBlockFocusControl.cs
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Tracks whether the player rig is inside a publisher or consumer console trigger. Key presses
    /// then teleport the rig to a block of the console's tracked consumable type, return it to the
    /// last console, or switch to a second camera that follows such a block.
    /// </summary>
    public class ConsumableBlockFocusControl : MonoBehaviour
    {
        public GameObject Teleporter;

        public SpanTrailControl TraceTrail;

        /// <summary>
        /// Added to the target's position both for the follow camera and for teleports; a block at
        /// (10,0,5) puts the camera or rig at (12,0,5).
        /// </summary>
        public Vector3 FollowOffset = new Vector3(2f, 0f, 0f);

        /// <summary>
        /// Used as the Lerp fraction in each FixedUpdate step, so at 0.075 the camera covers 7.5%
        /// of the remaining gap per step; 0 never moves it, and 1 snaps it onto the target.
        /// </summary>
        [Range(0, 1f)]
        public float FollowSmoothness = 0.075f;

        /// <summary>
        /// While a target is held, Update skips the TraceTrail lookup until this many seconds have
        /// passed since the target last changed; at 0 it looks up again every frame.
        /// </summary>
        [Range(0, 60)]
        public int LingerSeconds = 5;

        // State management
        private bool _atConsole = false;
        /// <summary>
        /// Toggled by F, and turned on only when a non-blank consumable type has been read.
        /// </summary>
        private bool _followingConsumable = false;
        /// <summary>
        /// Stays null until the first console is entered; it is an empty string when the console's
        /// message lacks the tracked-type attribute.
        /// </summary>
        private string _consumableType = null;
        private Transform _target;
        public Transform ParentTransform;
        /// <summary>
        /// Stays null until a console is entered, so B does nothing before that.
        /// </summary>
        private Vector3? _lastConsolePosition;
        private Quaternion _lastOrientationAtConsole;
        /// <summary>
        /// Last teleport destination; PortToConsumable uses it to skip a second teleport to the
        /// same transform.
        /// </summary>
        private Transform _lastPortPosition;
        /// <summary>
        /// Reset only when the follow target changes, so it measures how long the current target
        /// has been held.
        /// </summary>
        private double _timeSinceLastFollow = 0;

        public Camera MainCamera;
        public Camera FollowingCamera;

        void Start()
        {
        }

        void Update()
        {
            _timeSinceLastFollow +=  Time.deltaTime;

            // Handle T key input with conditional logic
            if (Input.GetKeyUp(KeyCode.T))
            {
                // T is ignored away from a console. While following, the rig jumps to the followed
                // block; otherwise it jumps to whatever block TraceTrail returns for the type.
                // Both branches end on the main camera.
                if (_atConsole)
                {
                    if (_followingConsumable && _target != null)
                    {
                        _followingConsumable = false;
                        // Must run before _target is cleared, because it reads _target.
                        PortToFollowingCamera();
                        FollowingCamera.gameObject.SetActive(false);
                        MainCamera.gameObject.SetActive(true);
                        _target = null;
                    }
                    else
                    {
                        PortToConsumable();
                        FollowingCamera.gameObject.SetActive(false);
                        MainCamera.gameObject.SetActive(true);
                        _target = null;
                    }
                }
            }
            // Handle B key input (return to last console position)
            else if (Input.GetKeyUp(KeyCode.B))
            {
                if (_lastConsolePosition.HasValue)
                {
                    ParentTransform.SetPositionAndRotation(_lastConsolePosition.Value, _lastOrientationAtConsole);
                    // Spawns a Teleporter child at the rig's new position, as both port methods
                    // also do.
                    Instantiate(Teleporter, ParentTransform.position, Quaternion.identity, ParentTransform);
                    _followingConsumable = false; // Cancel any follow
                    _target = null;
                    FollowingCamera.gameObject.SetActive(false);
                    MainCamera.gameObject.SetActive(true);
                    // Returning here skips the follow logic for this frame.
                    return;
                }
            }
            // Handle F key input (begin following consumable)
            else if (Input.GetKeyUp(KeyCode.F))
            {
                if (_atConsole)
                {
                    if (_followingConsumable)
                    {
                        _followingConsumable = false;
                        _target = null;
                        FollowingCamera.gameObject.SetActive(false);
                        MainCamera.gameObject.SetActive(true);
                    }
                    else
                    {
                        // An empty or missing type leaves follow mode off.
                        _followingConsumable = !string.IsNullOrWhiteSpace(_consumableType);
                    }
                }
            }

            // Only follow when explicitly activated
            if (!_followingConsumable)
            {
                return;
            }

            // Keeps the current target until LingerSeconds have passed, which avoids swapping
            // cameras every frame.
            if (_target != null && _timeSinceLastFollow < LingerSeconds)
            {
                return;
            }

            // Find any consumable block holding the tracked type
            if (TraceTrail.TryGetPosition(_consumableType, out var consumableTransform))
            {
                // Only a different transform resets the timer and swaps cameras, so finding the
                // same block again changes nothing.
                if (consumableTransform != _target)
                {
                    _target = consumableTransform;

                    MainCamera.gameObject.SetActive(false);
                    FollowingCamera.gameObject.SetActive(true);
                    _timeSinceLastFollow = 0;
                }
            }
            else
            {
                // With no matching block, the follow camera is dropped below.
                _target = null;
            }

            // Copying the main camera's pose means the next follow starts its Lerp from the
            // player's view instead of from the last followed block.
            if (_target == null)
            {
                FollowingCamera.gameObject.SetActive(false);
                FollowingCamera.transform.position = MainCamera.transform.position;
                FollowingCamera.transform.rotation = MainCamera.transform.rotation;
                MainCamera.gameObject.SetActive(true);
            }
        }

        void FixedUpdate()
        {
            // A block below a height of 0.1 no longer counts as a target. Clearing it makes the
            // next Update look up TraceTrail again, and fall back to the main camera if nothing is
            // found.
            if (_target != null && _target.transform.position.y < 0.1f)
            {
                _target = null;
            }

            if (_target == null)
            {
                return;
            }

            // Runs at the physics rate, so how quickly the camera catches up depends on both
            // FollowSmoothness and the fixed timestep.
            FollowingCamera.transform.position = Vector3.Lerp(FollowingCamera.transform.position, _target.transform.position + FollowOffset, FollowSmoothness);
            FollowingCamera.transform.LookAt(_target.transform);
        }

        // Port to consumable model camera
        private void PortToFollowingCamera()
        {
            if (_target == null)
            {
                Debug.Log($"No target to port to");
                return;
            }

            var newPos = _target.transform;
            Debug.Log($"Teleporting to {newPos}");
            _lastPortPosition = newPos;

            // Places the rig at the block plus FollowOffset, facing the block.
            ParentTransform.position = newPos.position + FollowOffset;
            ParentTransform.LookAt(newPos);
            Instantiate(Teleporter, ParentTransform.position, Quaternion.identity, ParentTransform);
        }

        // Port to consumable console
        private void PortToConsumable()
        {
            if (TraceTrail.TryGetPosition(_consumableType, out var consumableTransform))
            {
                // A repeated T press at the same block does nothing.
                if (consumableTransform == _lastPortPosition)
                {
                    return;
                }

                Debug.Log($"Teleporting to {consumableTransform}");
                _lastPortPosition = consumableTransform;
                ParentTransform.position = consumableTransform.position+ FollowOffset;
                ParentTransform.LookAt(consumableTransform);
                Instantiate(Teleporter, ParentTransform.position, Quaternion.identity, ParentTransform);
            }
            else
            {
                Debug.Log($"Cannot find consumable to port to");
            }
        }

        // Collision detection
        private void OnTriggerEnter(Collider other)
        {
            // The collider's name prefix decides which block component is read; other colliders
            // are ignored.
            var triggerName = other.gameObject.name;

            if (triggerName.StartsWith("Publisher"))
            {
                var block = other.GetComponent<PublisherBlockControl>();
                // When the block has no message, all console state, including _atConsole, stays as
                // it was.
                if (block.Message == null)
                {
                    return;
                }

                // A missing attribute gives an empty string, while a present attribute with a null
                // value gives null; either one later blocks follow mode.
                _consumableType = block.Message.Attributes != null &&
                                 block.Message.Attributes.TryGetValue("immersive.tracked-consumable-type", out var value)
                                     ? value?.ToString()
                                     : string.Empty;
                _atConsole = true;

                // Store exact position and orientation
                var pos = ParentTransform.position;
                // Records the rig's pose on entry, which is the point B returns to.
                _lastConsolePosition = new Vector3(pos.x, pos.y, pos.z);
                var rot = ParentTransform.rotation;
                _lastOrientationAtConsole = new Quaternion(rot.x, rot.y, rot.z, rot.w);
            }
            else if (triggerName.StartsWith("Consumer"))
            {
                var block = other.GetComponent<ConsumerBlockControl>();
                if (block.Message == null)
                {
                    return;
                }

                _consumableType = block.Message.Attributes != null &&
                                 block.Message.Attributes.TryGetValue("immersive.tracked-consumable-type", out var value)
                                     ? value?.ToString()
                                     : string.Empty;
                _atConsole = true;

                // Store exact position and orientation
                var pos = ParentTransform.position;
                _lastConsolePosition = new Vector3(pos.x, pos.y, pos.z);
                var rot = ParentTransform.rotation;
                _lastOrientationAtConsole = new Quaternion(rot.x, rot.y, rot.z, rot.w);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            var triggerName = other.gameObject.name;
            if (triggerName.StartsWith("Publisher") || triggerName.StartsWith("Consumer"))
            {
                // Leaving only clears _atConsole; the type, the saved pose and any active follow
                // remain.
                _atConsole = false;
            }
        }
    }
}
