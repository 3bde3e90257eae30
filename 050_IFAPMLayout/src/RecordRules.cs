using System;

namespace IF.APM.Layout
{
    /// <summary>
    /// The rules shared by a live recorder and a server audit, stated once so the two cannot
    /// drift: the limit on a record's claimed jump, and the margin a reply may exceed its call's
    /// highest tick by.
    /// </summary>
    public static class RecordRules
    {
        /// <summary>
        /// The smallest value a jump bound may go as, in ticks, so a quiet service is not
        /// pinned to zero.
        /// </summary>
        public const long MinimumJumpBound = 50;

        /// <summary>
        /// The factor the highest facts-per-minute of the service's last hour is multiplied by
        /// to give its jump bound.
        /// </summary>
        public const long JumpBoundPerMinuteFactor = 4;

        /// <summary>
        /// The margin a reply may exceed its call's highest tick by: a handler's effect can
        /// reasonably follow the call it observes.
        /// </summary>
        public const long DefaultReplyMargin = 100;

        /// <summary>
        /// A service's jump bound in ticks from its recent record rate: never below
        /// <see cref="MinimumJumpBound"/>, and at least four times the highest minute of the last hour.
        /// </summary>
        public static long JumpBound(long highestFactsPerMinuteLastHour)
        {
            // A negative rate is refused rather than being raised to the minimum by Math.Max.
            if (highestFactsPerMinuteLastHour < 0) throw new ArgumentOutOfRangeException("highestFactsPerMinuteLastHour", highestFactsPerMinuteLastHour, "A count is zero or more.");
            // Checked multiplication makes a huge rate throw rather than wrap to a small or
            // negative bound; a rate of 10 gives max(50, 40) = 50.
            return Math.Max(MinimumJumpBound, checked(JumpBoundPerMinuteFactor * highestFactsPerMinuteLastHour));
        }
    }
}
