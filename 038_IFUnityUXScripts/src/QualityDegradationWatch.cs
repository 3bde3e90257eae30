namespace IF.Unity.UX.Scripts
{
    /// <summary>
    /// Decides, from a stream of frame timings, when rendering quality has degraded far enough to be worth offering
    /// to make cheaper. Pure state, so the debounce can be unit tested without an engine frame, a clock, or a real
    /// frame rate.
    ///
    /// A one-off hitch is told apart from a rate the device cannot hold by requiring the fps to stay below
    /// <see cref="MinimumFps"/> for at least <see cref="SustainedSeconds"/>, after a <see cref="WarmupSeconds"/> start-up
    /// period. After a prompt, no further prompt is offered for <see cref="RepromptSeconds"/>. While
    /// <see cref="IsSuppressed"/> is set, nothing is observed.
    /// </summary>
    public class QualityDegradationWatch
    {
        // Public fields so the thresholds can be tuned. Everything is in seconds.
        public float MinimumFps = 30f;
        public float WarmupSeconds = 15f;
        public float SustainedSeconds = 10f;
        /// <summary>
        /// Seconds of continuous good frames needed before the below counter is cleared; shorter
        /// recoveries keep the accumulated time.
        /// </summary>
        public float RecoverySeconds = 3f;
        public float RepromptSeconds = 300f;

        private float _elapsedSeconds;
        private float _belowSeconds;
        private float _aboveSeconds;
        /// <summary>
        /// Only counted once a prompt has happened; before that it stays at zero and is not
        /// consulted.
        /// </summary>
        private float _sinceLastPrompt;
        private bool _prompted;

        /// <summary>
        /// When set, observation is suspended: no time is accumulated and no prompt is offered.
        /// </summary>
        public bool IsSuppressed { get; set; }

        /// <summary>Seconds the fps has currently been under <see cref="MinimumFps"/>.</summary>
        public float SecondsBelowThreshold
        {
            get { return _belowSeconds; }
        }

        /// <summary>Whether <see cref="Snooze"/> has been called on this watch.</summary>
        public bool HasPrompted
        {
            get { return _prompted; }
        }

        /// <summary>
        /// Observes one frame. Returns true on the frame the degradation has gone on for long enough to be worth
        /// offering a cheaper level for, and snoozes the watch itself when it does.
        /// </summary>
        /// <param name="deltaTime">
        /// Seconds since the previous frame. Zero, negative or non-finite values are ignored.
        /// </param>
        /// <param name="fps">The smoothed frame rate. Zero or below, or NaN, is ignored.</param>
        public bool Observe(float deltaTime, float fps)
        {
            // Checked before anything is accumulated, so a suppressed watch keeps its clock stopped.
            if (IsSuppressed)
            {
                return false;
            }

            // Checked before time is spent, so an unmeasured frame neither shortens the quiet period after the last
            // prompt nor counts towards the warm-up.
            if (deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                return false;
            }

            _elapsedSeconds += deltaTime;

            // Outside the warm-up check on purpose: the quiet period after a prompt runs alongside the warm-up.
            if (_prompted)
            {
                _sinceLastPrompt += deltaTime;
            }

            // Start-up cost must not read as a device that cannot hold the level.
            if (_elapsedSeconds < WarmupSeconds)
            {
                return false;
            }

            // Zero and below means nothing has been measured yet.
            if (fps <= 0f || float.IsNaN(fps))
            {
                return false;
            }

            if (fps >= MinimumFps)
            {
                // A good frame does not clear _belowSeconds at once, so brief recoveries inside a
                // slow stretch do not restart the sustained count.
                _aboveSeconds += deltaTime;
                if (_aboveSeconds >= RecoverySeconds)
                {
                    _belowSeconds = 0f;
                }
                return false;
            }

            // Any slow frame restarts the recovery count.
            _aboveSeconds = 0f;
            _belowSeconds += deltaTime;

            if (_belowSeconds < SustainedSeconds)
            {
                return false;
            }

            // Quiet for RepromptSeconds after each prompt.
            if (_prompted && _sinceLastPrompt < RepromptSeconds)
            {
                // _belowSeconds keeps growing meanwhile, so the prompt fires on the first frame
                // after the quiet period, provided the rate is still low.
                return false;
            }

            Snooze();
            return true;
        }

        /// <summary>
        /// Suppresses any further check for <see cref="RepromptSeconds"/> and starts it counting. Observe calls this itself the frame
        /// a check is offered, so a viewer who declines is not asked again inside the window.
        /// </summary>
        public void Snooze()
        {
            _belowSeconds = 0f;
            _aboveSeconds = 0f;
            _sinceLastPrompt = 0f;
            // Once set this is never cleared, so every later prompt is spaced by RepromptSeconds.
            _prompted = true;
        }
    }
}
