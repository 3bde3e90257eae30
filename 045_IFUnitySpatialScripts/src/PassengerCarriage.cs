namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Which carrier, if any, an avatar is currently riding on.
    ///
    /// Only bookkeeping: nothing here touches a Transform. Every transition
    /// is reported exactly once, as the returned change and as LastChange.
    /// </summary>
    public class PassengerCarriage
    {
        private ICarrier _current;

        private CarryPolicy _currentPolicy;

        public ICarrier Current => _current;

        public CarryPolicy CurrentPolicy => _currentPolicy;

        public CarriageChange? LastChange { get; private set; }

        /// <summary>
        /// Boards a carrier the passenger is inside, unless it is already the
        /// current one.
        /// </summary>
        public CarriageChange? Board(ICarrier carrier, CarryPolicy policy, bool isInside, float now)
        {
            // Boarding the current carrier again reports nothing, so a change is emitted only on
            // an actual switch.
            if (!isInside || _current == carrier)
            {
                return null;
            }

            return Transition(carrier, CarriageReason.Boarded, policy, now);
        }

        /// <summary>
        /// Exiting releases only if the departing carrier actually carried the
        /// avatar and its policy asked for it.
        /// </summary>
        public CarriageChange? ExitTrigger(ICarrier carrier, float now)
        {
            // Exit from a carrier other than the current one is ignored, so an overlapping trigger
            // cannot release the passenger.
            if (_current != carrier || !_currentPolicy.ReleaseOnTriggerExit)
            {
                return null;
            }

            return Transition(null, CarriageReason.ExitedTrigger, default, now);
        }

        /// <summary>
        /// The liveness check. stillInsideCurrent comes from the carrier's own
        /// footprint at query time; currentIsAlive is true only while the carrier
        /// has NOT been destroyed. The difference between the two is what tells
        /// "missing" apart from "left the footprint".
        /// </summary>
        public CarriageChange? Check(bool stillInsideCurrent, bool currentIsAlive, float now)
        {
            if (_current == null)
            {
                return null;
            }

            // Destruction is tested before the footprint, since a destroyed carrier's footprint
            // answer does not count.
            if (!currentIsAlive)
            {
                return Transition(null, CarriageReason.CarrierMissing, default, now);
            }

            if (!stillInsideCurrent)
            {
                return Transition(null, CarriageReason.LeftFootprint, default, now);
            }

            return null;
        }

        /// <summary>
        /// The passenger itself is being removed, so nothing else will ever prompt
        /// the release.
        /// </summary>
        public CarriageChange? Sever(CarriageReason reason, float now)
        {
            if (_current == null)
            {
                return null;
            }

            return Transition(null, reason, default, now);
        }

        /// <summary>
        /// Takes over a carrier that contains the avatar, for the given reason,
        /// unless it is already the current one.
        /// </summary>
        public CarriageChange? Adopt(ICarrier carrier, CarriageReason reason, CarryPolicy policy, bool isInside, float now)
        {
            if (!isInside || _current == carrier)
            {
                return null;
            }

            return Transition(carrier, reason, policy, now);
        }

        private CarriageChange? Transition(ICarrier to, CarriageReason reason, CarryPolicy policy, float now)
        {
            var change = new CarriageChange(_current, to, reason, now);
            _current = to;
            // Releases pass the default policy, which clears ReleaseOnTriggerExit once nothing
            // carries the passenger.
            _currentPolicy = policy;
            LastChange = change;
            return change;
        }
    }
}
