using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spatial.Scripts;
using JohnStairs.RCC.Character;
using UnityEngine;

namespace IF.Unity.Avatar.Scripts.Platform
{
    /// <summary>
    /// Moving platform / elevator. Attach to the elevator object together with a Rigidbody
    /// and a trigger collider (the platform's deck).
    ///
    /// Passengers are carried through their <see cref="PassengerCarriageControl"/>, which this
    /// script adds on demand. The footprint math is the pure <see cref="CarrierFootprint"/>;
    /// Unity queries live here. All RCC coupling (component lookups, flag reads, component
    /// creation) stays confined to the private helpers at the bottom.
    /// </summary>
    public class PlatformControl : StrictMonoBehaviour, ICarrier, ITriggerEventBehaviour, ITriggerEnterBehaviour, ITriggerExitBehaviour, IDrawGizmosBehaviour
    {
        public Rigidbody RigidBody;
        public RigidbodyConstraints ConstraintsWithoutPassengers;
        /// <summary>
        /// With any passenger aboard the body uses this set, which freezes everything by default.
        /// </summary>
        public RigidbodyConstraints ConstraintsWithPassengers = RigidbodyConstraints.FreezeAll;

        /// <summary>
        /// A set, so boarding twice counts once and removing an absent passenger does nothing.
        /// </summary>
        private readonly HashSet<object> _passengers = new HashSet<object>();
        private BoxCollider _triggerCollider;
        private CarrierFootprint _footprint;

        public Transform CarryRoot => transform;

        protected override void Start()
        {
            // The platform starts empty, so the no-passenger constraints apply from the first
            // frame.
            if (RigidBody)
            {
                RigidBody.constraints = ConstraintsWithoutPassengers;
            }

            BoxCollider[] boxColliders = GetComponents<BoxCollider>();
            // The first trigger BoxCollider found becomes the deck. Any later trigger boxes are
            // ignored.
            foreach (BoxCollider boxCollider in boxColliders)
            {
                if (boxCollider.isTrigger)
                {
                    _triggerCollider = boxCollider;
                    break;
                }
            }

            // Without a deck the footprint stays null, so Contains always returns false.
            if (!_triggerCollider)
            {
                Debug.LogWarning($"No trigger collider on game object {name} found! Please attach a collider with \"Is Trigger\" = true to make the MovingPlatform component work");
                return;
            }

            _footprint = new CarrierFootprint(_triggerCollider.center, _triggerCollider.size);
        }

        public bool Contains(Vector3 worldPoint, float radius)
        {
            // The footprint is built from the collider's local center and size, so the point is
            // moved into this transform's space first.
            return _footprint != null && _footprint.Contains(transform.InverseTransformPoint(worldPoint), radius);
        }

        public void OnPassengerBoarded(object passenger)
        {
            _passengers.Add(passenger);
            UpdateConstraints();
        }

        public void OnPassengerLeft(object passenger)
        {
            _passengers.Remove(passenger);
            UpdateConstraints();
        }

        public void OnTriggerEnter(Collider other)
        {
            ITransportable transportable = TransportableOf(other);
            // Only walkers that follow moving ground and pass the interactivity check board.
            // Everything else passes through untouched.
            if (transportable == null || !transportable.IsMovingWithMovingGround() || !RidesHere(transportable))
            {
                return;
            }

            // The pure carriage state machine decides the takeover; this wrapper only supplies
            // the "is the character over the deck" fact.
            var isInside = !transportable.IsGroundAffectingJumping() ||
                           Contains(transportable.GetTransform().position, transportable.GetColliderRadius());
            CarriageOf(transportable).Board(this, isInside);
        }

        public void OnTriggerExit(Collider other)
        {
            ITransportable transportable = TransportableOf(other);
            if (transportable == null || !transportable.IsMovingWithMovingGround())
            {
                return;
            }

            // Uses GetComponent rather than CarriageOf, so leaving a trigger never adds a carriage
            // to a character that never boarded.
            PassengerCarriageControl carriage = transportable.GetTransform().GetComponent<PassengerCarriageControl>();
            if (carriage != null)
            {
                carriage.ExitTrigger(this);
            }
        }

        public void OnDrawGizmos()
        {
            Gizmos.color = Color.magenta;
            // The gizmo radius is twice the length of the scale vector. For example, a unit scale
            // of about 1.73 gives a radius of about 3.46.
            Gizmos.DrawWireSphere(transform.position, transform.localScale.magnitude * 2.0f);
        }

        private ITransportable TransportableOf(Collider other)
        {
            // The collider may sit on a child of the character, so the parent chain is searched as
            // well.
            return other.GetComponent<ITransportable>() ?? other.GetComponentInParent<ITransportable>();
        }

        // Characters with an armature control ride only when their interactivity allows it;
        // everything else keeps riding.
        private static bool RidesHere(ITransportable transportable)
        {
            var driver = transportable.GetTransform().GetComponent<ThreeDArmatureControl>();
            return driver == null || AvatarInteractivity.RidesPlatforms(driver.IsInteractive);
        }

        private PassengerCarriageControl CarriageOf(ITransportable transportable)
        {
            var passengerGameObject = transportable.GetTransform().gameObject;
            var carriage = passengerGameObject.GetComponent<PassengerCarriageControl>();
            if (carriage == null)
            {
                carriage = passengerGameObject.AddComponent<PassengerCarriageControl>();
            }

            return carriage;
        }

        private void UpdateConstraints()
        {
            if (RigidBody != null)
            {
                // Constraints switch only when the passenger count crosses between zero and one.
                RigidBody.constraints = _passengers.Count > 0 ? ConstraintsWithPassengers : ConstraintsWithoutPassengers;
            }
        }
    }
}
