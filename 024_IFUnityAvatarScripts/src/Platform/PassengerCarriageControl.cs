using System.Runtime.CompilerServices;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spatial.Scripts;
using JohnStairs.RCC.Character;
using UnityEngine;

namespace IF.Unity.Avatar.Scripts.Platform
{
    /// <summary>
    /// The UNITY attachment for the pure <see cref="PassengerCarriage"/> state machine. Keeps the
    /// engine responsibilities the plain class cannot have: reparenting, carrier notification,
    /// and a fixed-step containment safety net.
    /// </summary>
    public class PassengerCarriageControl : StrictMonoBehaviour, IFixedUpdateBehaviour
    {
        private readonly PassengerCarriage _carriage = new PassengerCarriage();
        private ITransportable _transportable;
        private Transform _home;

        public ICarrier Current => _carriage.Current;

        protected override void Awake()
        {
            base.Awake();
            _transportable = GetComponent<ITransportable>();
        }

        /// <summary>Trigger-entry path: boards, with the "in vs above" decision already made.</summary>
        public void Board(ICarrier carrier, bool isInside)
        {
            // The policy flag is the inverse of the RCC ground-affects-jumping flag, so it is
            // false when no ITransportable was found.
            var policy = new CarryPolicy(!GroundAffectsJumping);

            // The clock is passed in as an argument, so the state machine itself never reads Unity
            // time.
            Apply(_carriage.Board(carrier, policy, isInside, Time.time));
        }

        /// <summary>Trigger-exit path: the policy decides whether the walker keeps going.</summary>
        public void ExitTrigger(ICarrier carrier)
        {
            Apply(_carriage.ExitTrigger(carrier, Time.time));
        }

        public void Sever(CarriageReason reason)
        {
            Apply(_carriage.Sever(reason, Time.time));
        }

        public void FixedUpdate()
        {
            // Nothing is checked while not riding, so an idle passenger costs one null test per
            // fixed step.
            var current = _carriage.Current;
            if (current == null)
            {
                return;
            }

            var carrierAlive = IsAlive(current);

            // A carrier that died makes containment moot, not a violation.
            var walking = carrierAlive && !_carriage.CurrentPolicy.ReleaseOnTriggerExit;
            // Only a live carrier whose policy does not release on trigger exit runs the footprint
            // test. In every other case containment counts as satisfied.
            var contained = !carrierAlive || !walking || current.Contains(transform.position, Radius);

            Apply(_carriage.Check(contained, carrierAlive, Time.time));
        }

        protected override void OnDestroy()
        {
            var current = _carriage.Current;
            // IsAlive is false for a null carrier, so this covers both "never boarded" and
            // "carrier already destroyed".
            if (IsAlive(current))
            {
                current.OnPassengerLeft(this);
            }

            base.OnDestroy();
        }

        private void Apply(CarriageChange? change)
        {
            if (change == null)
            {
                return;
            }

            var c = change.Value;
            // A change from no carrier means the character is leaving its original hierarchy, so
            // that parent is remembered for the return trip.
            if (c.From == null)
            {
                _home = transform.parent;
            }
            else if (IsAlive(c.From))
            {
                // The old carrier is notified first, so its passenger set drops this passenger
                // before any new carrier adds it.
                c.From.OnPassengerLeft(this);
            }

            if (c.To != null)
            {
                // keepWorldPose = true: reparenting alone must never teleport the character.
                transform.SetParent(c.To.CarryRoot, true);
                c.To.OnPassengerBoarded(this);
                return;
            }

            // The comparison uses Unity's null rules, so a destroyed home turns into a real null
            // and the character lands at the scene root.
            transform.SetParent(_home != null ? _home : null, true);
        }

        // RCC flags read straight off its transportable interface.
        private bool GroundAffectsJumping =>
            _transportable == null || _transportable.IsGroundAffectingJumping();

        /// <summary>
        /// A zero radius turns the containment test into a pure point test.
        /// </summary>
        private float Radius => _transportable == null ? 0f : _transportable.GetColliderRadius();

        // Unity's fake-null aware: carrier references outlive their objects, then compare null.
        private bool IsAlive(ICarrier carrier)
        {
            if (carrier is UnityEngine.Object unityObject)
            {
                return unityObject != null;
            }

            // Non-Unity carriers are plain C# objects — a non-null reference is alive; there is
            // no Unity "destroyed" sentinel to consult.
            return carrier != null;
        }
    }
}
