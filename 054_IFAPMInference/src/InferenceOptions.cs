using System;

namespace IF.APM.Inference
{
    /// <summary>
    /// The settings an inference sweep runs under: its threshold, caps, learning, and windows.
    /// </summary>
    public sealed class InferenceOptions
    {
        /// <summary>The default threshold: a minute.</summary>
        public static readonly TimeSpan DefaultThreshold = TimeSpan.FromSeconds(60);

        /// <summary>The smallest threshold accepted: 30 seconds.</summary>
        public static readonly TimeSpan MinThreshold = TimeSpan.FromSeconds(30);

        /// <summary>The largest threshold accepted: 10 minutes.</summary>
        public static readonly TimeSpan MaxThreshold = TimeSpan.FromSeconds(600);

        /// <summary>The default daylight-saving hold: an hour.</summary>
        public static readonly TimeSpan DefaultDaylightSavingHold = TimeSpan.FromHours(1);

        /// <summary>The default length of a node's current observation window: 5 minutes.</summary>
        public static readonly TimeSpan DefaultObservationWindow = TimeSpan.FromMinutes(5);

        /// <summary>The default number of peers accepted under one host.</summary>
        public const int DefaultMaxLandingPeersPerHost = 64;

        /// <summary>The default witness cap: 50.</summary>
        public const int DefaultWitnessCap = 50;

        /// <summary>The default learning cycles: five.</summary>
        public const int DefaultLearningCycles = 5;

        /// <summary>The default misses after which learning is suspended: two.</summary>
        public const int DefaultSuspendAfterMisses = 2;

        /// <summary>The default number of failed windows that end learning for good: three.</summary>
        public const int DefaultUnlearnableAfterFailedWindows = 3;

        /// <summary>
        /// Checks and keeps the settings; those not given take their defaults. The watched
        /// period, when given, may not be shorter than the threshold.
        /// </summary>
        public InferenceOptions(
            TimeSpan? threshold = null,
            int witnessCap = DefaultWitnessCap,
            UnmeasuredCompleteness unmeasuredCompleteness = UnmeasuredCompleteness.TreatAsComplete,
            int learningCycles = DefaultLearningCycles,
            int suspendAfterMisses = DefaultSuspendAfterMisses,
            TimeSpan? daylightSavingHold = null,
            int unlearnableAfterFailedWindows = DefaultUnlearnableAfterFailedWindows,
            TimeSpan? observationWindow = null,
            int maxLandingPeersPerHost = DefaultMaxLandingPeersPerHost,
            TimeSpan? watchedPeriod = null)
        {
            var threshold_ = threshold ?? DefaultThreshold;
            var observation_ = observationWindow ?? DefaultObservationWindow;

            // The watched period is checked before the threshold range, against the threshold
            // after its default is applied; with an out-of-range threshold, this error can be the
            // one reported.
            if (watchedPeriod != null && watchedPeriod.Value < threshold_)
                throw new ArgumentOutOfRangeException(nameof(watchedPeriod), watchedPeriod,
                    "The watched period cannot be shorter than the threshold.");

            if (threshold_ < MinThreshold || threshold_ > MaxThreshold)
                throw new ArgumentOutOfRangeException(nameof(threshold), threshold_,
                    $"The threshold must be between {MinThreshold.TotalSeconds} and "
                    + $"{MaxThreshold.TotalSeconds} seconds.");
            if (witnessCap < 1) throw new ArgumentOutOfRangeException(nameof(witnessCap), witnessCap,
                "The witness cap must be at least one.");
            if (learningCycles < 1) throw new ArgumentOutOfRangeException(nameof(learningCycles), learningCycles,
                "At least one cycle must be learned.");
            if (suspendAfterMisses < 1) throw new ArgumentOutOfRangeException(nameof(suspendAfterMisses), suspendAfterMisses,
                "At least one miss must be allowed.");
            if (unlearnableAfterFailedWindows < 1) throw new ArgumentOutOfRangeException(
                nameof(unlearnableAfterFailedWindows), unlearnableAfterFailedWindows,
                "At least one window must be allowed.");
            // Zero is rejected as well as negative values, so the window always has some length.
            if (observation_ <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(
                nameof(observationWindow), observation_, "The observation window must be positive.");
            if (maxLandingPeersPerHost < 1) throw new ArgumentOutOfRangeException(
                nameof(maxLandingPeersPerHost), maxLandingPeersPerHost,
                "At least one peer must be kept.");

            var hold = daylightSavingHold ?? DefaultDaylightSavingHold;
            // A zero hold is allowed and means no adjustment; only a negative hold is rejected.
            if (hold < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(daylightSavingHold),
                hold, "The hold cannot be negative.");

            Threshold = threshold_;
            WitnessCap = witnessCap;
            UnmeasuredCompleteness = unmeasuredCompleteness;
            LearningCycles = learningCycles;
            SuspendAfterMisses = suspendAfterMisses;
            DaylightSavingHold = hold;
            UnlearnableAfterFailedWindows = unlearnableAfterFailedWindows;
            ObservationWindow = observation_;
            MaxLandingPeersPerHost = maxLandingPeersPerHost;
            WatchedPeriod = watchedPeriod;
        }

        /// <summary>The threshold.</summary>
        public TimeSpan Threshold { get; }

        /// <summary>The witness cap.</summary>
        public int WitnessCap { get; }

        /// <summary>How an unmeasured cycle's completeness is treated.</summary>
        public UnmeasuredCompleteness UnmeasuredCompleteness { get; }

        /// <summary>The cycles a subject's learning needs.</summary>
        public int LearningCycles { get; }

        /// <summary>The misses a subject's learning allows.</summary>
        public int SuspendAfterMisses { get; }

        /// <summary>The hold a threshold adds or forgives at a daylight-saving change.</summary>
        public TimeSpan DaylightSavingHold { get; }

        /// <summary>The failed windows that end a subject's learning for good.</summary>
        public int UnlearnableAfterFailedWindows { get; }

        /// <summary>
        /// The length of a node's current observation window: 5 minutes by default.
        /// </summary>
        public TimeSpan ObservationWindow { get; }

        /// <summary>How many peers are accepted under one host.</summary>
        public int MaxLandingPeersPerHost { get; }

        /// <summary>
        /// The span a subject is watched over; <c>null</c>, the default, is no span.
        /// </summary>
        public TimeSpan? WatchedPeriod { get; }

        /// <summary>The clock skew allowed: a tenth of the threshold, five seconds at most.</summary>
        public TimeSpan ClockSkewAllowance
        {
            // Ticks / 10 truncates. The default 60 s threshold gives 6 s, capped to 5 s; a 30 s
            // threshold gives 3 s.
            get => TimeSpan.FromTicks(Math.Min(MaxClockSkewAllowance.Ticks, Threshold.Ticks / 10));
        }

        /// <summary>
        /// The least evidence that can be read as a cycle: the threshold.
        /// </summary>
        public TimeSpan MinimumEvidence => Threshold;

        /// <summary>The same options, kept to another telemetry boundary.</summary>
        public InferenceOptions WithBoundary(TelemetryBoundary boundary)
        {
            // Boundary and Caps have private setters and are not constructor arguments, so each
            // With method must copy the other one by hand; the constructor also checks every
            // setting again.
            return new InferenceOptions(Threshold, WitnessCap, UnmeasuredCompleteness,
                LearningCycles, SuspendAfterMisses, DaylightSavingHold,
                UnlearnableAfterFailedWindows, ObservationWindow, MaxLandingPeersPerHost,
                WatchedPeriod) { Boundary = boundary ?? throw new ArgumentNullException(nameof(boundary)),
                Caps = Caps };
        }

        /// <summary>The boundary the sweep's evidence and modelling judgments are kept to.</summary>
        public TelemetryBoundary Boundary { get; private set; } = TelemetryBoundary.Default;

        /// <summary>The same options, kept to other evidence bounds.</summary>
        public InferenceOptions WithCaps(EvidenceCaps caps)
        {
            return new InferenceOptions(Threshold, WitnessCap, UnmeasuredCompleteness,
                LearningCycles, SuspendAfterMisses, DaylightSavingHold,
                UnlearnableAfterFailedWindows, ObservationWindow, MaxLandingPeersPerHost,
                WatchedPeriod) { Boundary = Boundary,
                Caps = caps ?? throw new ArgumentNullException(nameof(caps)) };
        }

        /// <summary>The bounds on the evidence the sweep keeps.</summary>
        public EvidenceCaps Caps { get; private set; } = EvidenceCaps.Default;

        /// <summary>The ceiling on the clock skew allowance: five seconds.</summary>
        public static readonly TimeSpan MaxClockSkewAllowance = TimeSpan.FromSeconds(5);
    }
}
