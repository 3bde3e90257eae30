namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// What one tick of the detector observed.
    /// </summary>
    /// <param name="startY">The last height the avatar was known to be grounded at.</param>
    /// <param name="currentY">Where the avatar is now, below `startY`.</param>
    /// <param name="airborneSeconds">Time spent unsupported.</param>
    /// <param name="interruptedByTeleport">
    /// True when the avatar was still falling when the next port fired.
    /// </param>
    public readonly struct FallEvent
    {
        public FallEvent(float startY, float currentY, float airborneSeconds, bool interruptedByTeleport)
        {
            StartY = startY;
            CurrentY = currentY;
            AirborneSeconds = airborneSeconds;
            InterruptedByTeleport = interruptedByTeleport;
        }

        public float StartY { get; }

        public float CurrentY { get; }

        /// <summary>
        /// Positive while below the start; for example StartY 10 and CurrentY 5 give a drop of 5.
        /// </summary>
        public float Drop => StartY - CurrentY;

        public float AirborneSeconds { get; }

        public bool InterruptedByTeleport { get; }
    }

    /// <summary>
    /// Names a drop through the floor.
    ///
    /// A pure state machine and an observer: it never teleports, unparents or
    /// writes a position.
    ///
    /// Two signals, because they are not the same event:
    ///
    ///  - `Step` is the normal departure: the avatar is no longer supported
    ///    and has dropped far below its last ground.
    ///
    ///  - `OnTeleport` is the interrupt: a fall that ends because the next
    ///    port fired.
    /// </summary>
    public class FallDetector
    {
        private bool _reportedThisEpisode;

        /// <summary>A drop this far below the last ground is a fall, not a stair.</summary>
        public float AlertDrop = 4f;

        /// <summary>
        /// The drop below the last ground at which a port counts as cutting a
        /// fall short. Smaller than <see cref="AlertDrop"/> on purpose: the port
        /// is the other signal.
        /// </summary>
        public float TeleportInterruptDrop = 1.5f;

        /// <summary>Anything shorter than this, ended by a port, is a jump, not a fall.</summary>
        public float MinAirborneSeconds = 0.35f;

        public bool HasGround { get; private set; }

        public float LastGroundY { get; private set; }

        public float AirborneSeconds { get; private set; }

        /// <summary>
        /// Reports a fall the first time it crosses <see cref="AlertDrop"/>,
        /// once per airborne episode.
        /// </summary>
        public bool Step(float deltaTime, float y, bool supported, out FallEvent fall)
        {
            fall = default;

            if (supported)
            {
                LastGroundY = y;
                HasGround = true;
                AirborneSeconds = 0f;
                _reportedThisEpisode = false;
                return false;
            }

            // Airborne time builds up even before any ground is known, but nothing is reported
            // until there is ground to measure from.
            AirborneSeconds += deltaTime;

            if (!HasGround || _reportedThisEpisode)
            {
                return false;
            }

            // For example ground at 10.0 with AlertDrop 4 reports first at y=6.0 or lower.
            if (LastGroundY - y < AlertDrop)
            {
                return false;
            }

            // Latched until the next supported step or Rebase, so one episode reports once between
            // Step and OnTeleport together.
            _reportedThisEpisode = true;
            fall = new FallEvent(LastGroundY, y, AirborneSeconds, false);
            return true;
        }

        /// <summary>
        /// Called when the avatar is ported.
        /// Reports the fall this port cut short, if it did.
        /// </summary>
        public bool OnTeleport(float y, out FallEvent fall)
        {
            fall = default;

            // An episode already reported by Step is not reported again by the port, and short
            // airtime counts as a jump.
            if (!HasGround || _reportedThisEpisode || AirborneSeconds < MinAirborneSeconds)
            {
                return false;
            }

            if (LastGroundY - y < TeleportInterruptDrop)
            {
                return false;
            }

            _reportedThisEpisode = true;
            fall = new FallEvent(LastGroundY, y, AirborneSeconds, true);
            return true;
        }

        /// <summary>
        /// The destination is the ground now, so a fall beginning here is a
        /// different fall. Identical to an observed landing.
        /// </summary>
        public void Rebase(float y)
        {
            LastGroundY = y;
            HasGround = true;
            AirborneSeconds = 0f;
            _reportedThisEpisode = false;
        }
    }
}
