/*
 * Lets the player, while standing inside a Publisher or Consumer console trigger, teleport to or
 * follow with a second camera the span object that TraceTrail returns for the consumable type
 * named in that console's message. OnTriggerEnter reads the type from the message attributes and
 * snapshots the ParentTransform pose; Update handles T (teleport), B (return to the snapshot pose)
 * and F (toggle following), and while following picks _target from TraceTrail and swaps MainCamera
 * for FollowingCamera. FixedUpdate eases FollowingCamera toward _target and releases a target
 * whose height drops below 0.1. Update and FixedUpdate share _target, so either can end a follow.
 */
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumableBlockFocusControl : MonoBehaviour
    {
        /// <summary>
        /// Prefab spawned as a child of ParentTransform at each teleport and at each return to the
        /// console pose.
        /// </summary>
        public GameObject Teleporter;
        /// <summary>
        /// Returns a transform for a consumable type through TryGetPosition, or false when it has
        /// none; queried on each following frame and on each T teleport.
        /// </summary>
        public SpanTrailControl TraceTrail;

        /// <summary>
        /// Lerp factor per physics step: 0 never moves FollowingCamera, 1 snaps it onto the target
        /// plus FollowOffset each step.
        /// </summary>
        [Range(0.0f, 1.0f)]
        public float FollowSmoothness = 0.075f;

        /// <summary>
        /// Minimum seconds Update keeps one target before it may switch to a different transform
        /// for the same type; 0 allows a switch every frame.
        /// </summary>
        [Range(0, 60)]
        public int LingerSeconds = 5;

        /// <summary>
        /// Set on entering a Publisher or Consumer trigger and cleared on leaving one; T and F do
        /// nothing while it is false.
        /// </summary>
        private bool _atConsole;
        private bool _followingConsumable;
        /// <summary>
        /// Value of the tracked-consumable-type attribute from the last console entered; empty when
        /// the attribute is missing, which keeps F from starting a follow.
        /// </summary>
        private string _consumableType;
        /// <summary>
        /// Transform that FollowingCamera tracks; null means the main camera view.
        /// </summary>
        private Transform _target;

        /// <summary>
        /// Object that teleports move and whose pose is saved on entering a console.
        /// </summary>
        public Transform ParentTransform;
        /// <summary>
        /// Added to the target position both for the camera goal and for the teleport destination;
        /// the default puts it 2 units along world x.
        /// </summary>
        public Vector3 FollowOffset = new Vector3(2.0f, 0.0f, 0.0f);

        /// <summary>
        /// Stays null until a console is entered, so B does nothing before that.
        /// </summary>
        private Vector3? _lastConsolePosition;
        private Quaternion _lastOrientationAtConsole;

        /// <summary>
        /// Last teleport destination; PortToConsumable skips a second teleport to the same
        /// transform.
        /// </summary>
        private Transform _lastPortPosition;
        /// <summary>
        /// Seconds since the follow target last changed; compared with LingerSeconds only while a
        /// target is set.
        /// </summary>
        private double _timeSinceLastFollow;
        public Camera MainCamera;
        public Camera FollowingCamera;

        private void Start()
        {
        }

        private void Update()
        {
            _timeSinceLastFollow += Time.deltaTime;

            // The else-if chain handles at most one of T, B and F per frame, with T checked first.
            if (Input.GetKeyUp(KeyCode.T))
            {
                if (_atConsole)
                {
                    // While following a live target, T jumps to that target; otherwise it jumps to
                    // a fresh TraceTrail lookup. Both paths return to the main camera.
                    if (_followingConsumable && _target != null)
                    {
                        _followingConsumable = false;
                        // Must run before _target is cleared two lines below, because it reads
                        // _target.
                        PortToFollowingCamera();
                        this.FollowingCamera.gameObject.SetActive(false);
                        this.MainCamera.gameObject.SetActive(true);
                        _target = null;
                    }
                    else
                    {
                        // _followingConsumable is left as it was here, so a follow that was on
                        // with no target keeps looking for one on the next frames.
                        PortToConsumable();
                        this.FollowingCamera.gameObject.SetActive(false);
                        this.MainCamera.gameObject.SetActive(true);
                        _target = null;
                    }
                }
            }
            else if (Input.GetKeyUp(KeyCode.B))
            {
                // Works from anywhere, not only while inside a console trigger.
                if (_lastConsolePosition != null)
                {
                    // Restores the exact position and rotation captured when a console trigger was
                    // last entered.
                    ParentTransform.SetPositionAndRotation(_lastConsolePosition.Value, _lastOrientationAtConsole);
                    Instantiate(Teleporter, ParentTransform.position, Quaternion.identity, ParentTransform);
                    _followingConsumable = false;
                    _target = null;
                    this.FollowingCamera.gameObject.SetActive(false);
                    this.MainCamera.gameObject.SetActive(true);
                }
            }
            else if (Input.GetKeyUp(KeyCode.F))
            {
                // With following on, F ends it and returns to the main camera at once; with it
                // off, F starts it.
                if (_atConsole)
                {
                    if (_followingConsumable)
                    {
                        _followingConsumable = false;
                        _target = null;
                        this.FollowingCamera.gameObject.SetActive(false);
                        this.MainCamera.gameObject.SetActive(true);
                    }
                    else
                    {
                        // Following starts only when the console's message named a non-blank type.
                        _followingConsumable = !string.IsNullOrWhiteSpace(_consumableType);
                    }
                }
            }


            // Everything below runs only while following.
            if (!_followingConsumable)
            {
                return;
            }

            // A set target is kept until LingerSeconds pass; for example with LingerSeconds 5, a
            // different transform found 2 seconds after the switch is ignored until the 5-second
            // mark.
            if (_target != null)
            {
                if (_timeSinceLastFollow < LingerSeconds)
                {
                    return;
                }
            }

            // When the lookup returns the current target nothing changes and the timer keeps
            // running, so after the linger window the lookup repeats every frame.
            if (this.TraceTrail.TryGetPosition(_consumableType, out var consumable))
            {
                if (consumable != _target)
                {
                    _target = consumable;
                    this.MainCamera.gameObject.SetActive(false);
                    this.FollowingCamera.gameObject.SetActive(true);

                    // Restarts the linger window from this switch.
                    _timeSinceLastFollow = 0;
                }
            }
            else
            {
                // No span for the type drops the target, but following stays on, so the lookup is
                // retried each frame.
                _target = null;
            }

            // Covers both a failed lookup and a target released by FixedUpdate; FollowingCamera is
            // snapped to the main camera pose so the next follow starts its lerp from the main
            // view.
            if (_target == null)
            {
                this.FollowingCamera.gameObject.SetActive(false);

                var follwingCameraTransform = this.FollowingCamera.transform;
                var mainCameraTransform = this.MainCamera.transform;
                follwingCameraTransform.position = mainCameraTransform.position;
                follwingCameraTransform.rotation = mainCameraTransform.rotation;

                this.MainCamera.gameObject.SetActive(true);
            }
        }

        private void FixedUpdate()
        {
            // A target whose y falls below 0.1 is released here; Update's next lookup then either
            // picks a target again or, finding none, restores the main camera.
            if (_target != null)
            {
                if (_target.transform.position.y < 0.1f)
                {
                    _target = null;
                }
            }

            if (_target == null)
            {
                return;
            }

            // Lerping by a fixed factor per step gives an exponential approach: with 0.075 about
            // 7.5% of the remaining distance is covered each physics step.
            var smoothing = FollowSmoothness;
            this.FollowingCamera.transform.position = Vector3.Lerp(this.FollowingCamera.transform.position, _target.transform.position + FollowOffset, smoothing);
            this.FollowingCamera.transform.LookAt(_target.transform);
        }

        /// <summary>
        /// Teleports to the transform being followed instead of doing a new lookup; does nothing
        /// without a target.
        /// </summary>
        private void PortToFollowingCamera()
        {
            if (_target == null)
            {
                Debug.Log("No target to port to");
                return;
            }

            var consumable = _target.transform;
            Debug.Log($"Teleporting to {consumable}");
            // Recording it lets a later PortToConsumable skip a repeat jump to the same transform.
            _lastPortPosition = consumable;

            // Lands at FollowOffset from the target and turns to face it.
            ParentTransform.position = consumable.position + FollowOffset;
            ParentTransform.LookAt(consumable);
            Instantiate(Teleporter, ParentTransform.position, Quaternion.identity, ParentTransform);
        }

        private void PortToConsumable()
        {
            if (this.TraceTrail.TryGetPosition(_consumableType, out var consumable))
            {
                // A repeat T press that finds the same transform does nothing, not even spawning
                // the Teleporter.
                if (consumable == _lastPortPosition)
                {
                    return;
                }

                Debug.Log($"Teleporting to {consumable}");
                _lastPortPosition = consumable;

                ParentTransform.position = consumable.position + FollowOffset;
                ParentTransform.LookAt(consumable);

                Instantiate(Teleporter, ParentTransform.position, Quaternion.identity, ParentTransform);
            }
            else
            {
                Debug.Log($"Cannot find consumable to port to");
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            var collidedWithGameObjectName = other.gameObject.name;

            // Consoles are matched by GameObject name prefix; the Publisher and Consumer branches
            // do the same work with different components.
            if (collidedWithGameObjectName.StartsWith("Publisher"))
            {
                var publisherBlock = other.GetComponent<PublisherBlockControl>();
                // A console without a message is ignored and leaves the previous type and
                // _atConsole as they were.
                if (publisherBlock.Message == null)
                {
                    return;
                }

                // Attributes may be null; comparing with true sends a null result to the else
                // branch, which clears the type.
                if (publisherBlock.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var consumableType) == true)
                {
                    this._consumableType = consumableType?.ToString();
                }
                else
                {
                    this._consumableType = string.Empty;
                }

                this._atConsole = true;
                // Vector3 and Quaternion are value types, so this keeps a snapshot that later
                // moves of ParentTransform do not change.
                _lastConsolePosition = new Vector3(this.ParentTransform.position.x, this.ParentTransform.position.y, this.ParentTransform.position.z);
                _lastOrientationAtConsole = new Quaternion(this.ParentTransform.rotation.x, this.ParentTransform.rotation.y, this.ParentTransform.rotation.z, this.ParentTransform.rotation.w);
            }
            else if (collidedWithGameObjectName.StartsWith("Consumer"))
            {
                var consumerBlock = other.GetComponent<ConsumerBlockControl>();
                if (consumerBlock.Message == null)
                {
                    return;
                }

                if (consumerBlock.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var consumableType) == true)
                {
                    this._consumableType = consumableType?.ToString();
                }
                else
                {
                    this._consumableType = string.Empty;
                }

                this._atConsole = true;
                _lastConsolePosition = new Vector3(this.ParentTransform.position.x, this.ParentTransform.position.y, this.ParentTransform.position.z);
                _lastOrientationAtConsole = new Quaternion(this.ParentTransform.rotation.x, this.ParentTransform.rotation.y, this.ParentTransform.rotation.z, this.ParentTransform.rotation.w);
            }
        }

        /// <summary>
        /// Leaving either kind of console disables T and F, but the saved pose remains, so B still
        /// works afterwards.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            var collidedWithGameObjectName = other.gameObject.name;

            if (collidedWithGameObjectName.StartsWith("Publisher") || collidedWithGameObjectName.StartsWith("Consumer"))
            {
                this._atConsole = false;
            }
        }
    }
}
