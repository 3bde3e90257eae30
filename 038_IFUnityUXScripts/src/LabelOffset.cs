using System;

namespace IF.Unity.UX.Scripts
{
    /// <summary>
    /// The hysteresis and easing behind a name that moves sideways off its pin when the camera looks down at it steeply.
    /// Free of Unity types - the angle arrives as a number - so it can be used and tested without an engine.
    ///
    /// <para>The gap between <see cref="LeavePitchDegrees"/> and <see cref="EnterPitchDegrees"/> holds the name in whichever
    /// state it is in until the angle is clearly past the threshold rather than just touching it, so a camera moving around
    /// the threshold does not make it jitter. <see cref="Step"/> then eases it the rest of the way.</para>
    /// </summary>
    public sealed class LabelOffset
    {
        public LabelOffset(float enterPitchDegrees, float leavePitchDegrees, float distance)
        {
            // Any NaN argument fails this comparison and is accepted.
            if (leavePitchDegrees > enterPitchDegrees)
            {
                // Equal is allowed and means "no dead band" (a plain threshold); the other way round would never settle on either
                // of the two states.
                throw new ArgumentException("The leave angle must not be above the enter angle.", nameof(leavePitchDegrees));
            }

            EnterPitchDegrees = enterPitchDegrees;
            LeavePitchDegrees = leavePitchDegrees;
            Distance = distance;
        }

        /// <summary>Pitch, in degrees down from level, at which the name steps out to the side.</summary>
        public float EnterPitchDegrees { get; }

        /// <summary>Pitch below which it comes back. Not above <see cref="EnterPitchDegrees"/>.</summary>
        public float LeavePitchDegrees { get; }

        /// <summary>How far past its rest position the name sits while out.</summary>
        public float Distance { get; }

        /// <summary>Whether we have got to the out position. Starts back in.</summary>
        public bool IsOut { get; private set; }

        /// <summary>The distance the name should now be at: 0 while in, <see cref="Distance"/> while out.</summary>
        public float Target
        {
            get
            {
                return IsOut ? Distance : 0f;
            }
        }

        /// <summary>Feeds one pitch reading through the hysteresis and returns <see cref="Target"/>.</summary>
        public float Update(float pitchDegrees)
        {
            // Enters at or above the enter angle, leaves strictly below the leave angle. With 60
            // and 50, a pitch of 55 keeps whichever state is current.
            if (!IsOut && pitchDegrees >= EnterPitchDegrees)
            {
                IsOut = true;
            }
            else if (IsOut && pitchDegrees < LeavePitchDegrees)
            {
                IsOut = false;
            }

            return Target;
        }

        /// <summary>How far down the camera is looking, in degrees: 0 level, 90 overhead.</summary>
        /// <param name="heightAbove">Camera height above the pin, where negative is below it. Zero or negative gives 0.</param>
        /// <param name="horizontalDistance">Distance from the camera to the pin measured across the ground. Negative is treated as 0.</param>
        public static float PitchDegrees(float heightAbove, float horizontalDistance)
        {
            if (heightAbove <= 0f)
            {
                // Level with or below the pin. Reported as level, so the name stays put.
                return 0f;
            }

            // Atan2 in degrees: 10 up and 10 across gives 45; zero horizontal distance with
            // positive height gives 90.
            return (float)(Math.Atan2(heightAbove, Math.Max(0f, horizontalDistance)) * 180 / Math.PI);
        }

        /// <summary>Moves <paramref name="current"/> towards <paramref name="target"/> by at most <paramref name="maxDelta"/>, without overshooting.</summary>
        public static float Step(float current, float target, float maxDelta)
        {
            if (maxDelta <= 0f)
            {
                return current;
            }

            var remaining = target - current;
            // The last step snaps exactly onto the target, so later equality checks against 0 or
            // Distance hold.
            return Math.Abs(remaining) <= maxDelta ? target : current + (Math.Sign(remaining) * maxDelta);
        }
    }
}
