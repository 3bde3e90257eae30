namespace IF.Unity.Companion.Scripts
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The pure POI-ranking brain for autopilot. Turns a snapshot of facility health into a
    /// score-ordered shortlist of points of interest: a currently-failing facility first, decaying
    /// as the failure recedes. Unity-free, so it runs fully in the editor and under test.
    ///
    /// POI catalog: SP-059. This ranks snapshots the caller supplies; it does not gather telemetry.
    /// </summary>
    /// <remarks>
    /// Scoring (v1): a facility currently in error scores
    /// <c>100 * errorRateFactor * recencyFactor</c>, so the harder and the fresher the failure, the
    /// higher it ranks. Below that band sits a healthy-but-anomalous facility
    /// (<c>80 * errorRateFactor</c> when its error rate is at or above
    /// <see cref="Settings.ErrorRateThreshold"/>, else <c>70 * p99Factor</c> when its p99 is at or
    /// above <see cref="Settings.P99ThresholdMs"/>). Other facilities are not scored here.
    /// </remarks>
    public sealed class FacilityPoiScorer
    {
        private const float MinFactor = 0.1f;
        private const float MaxMagnitude = 3f;
        private const float WeightFailing = 100f;
        private const float WeightErrorRate = 80f;
        private const float WeightLatency = 70f;

        /// <summary>Tunable thresholds for the scorer.</summary>
        public sealed class Settings
        {
            /// <summary>Default settings per SP-059 POI catalog §3.</summary>
            public static Settings Default => new ();

            /// <summary>Error rate (0-1) at or above which a healthy facility is anomalous.</summary>
            public float ErrorRateThreshold = 0.05f;

            /// <summary>p99 latency in ms at or above which a healthy facility is anomalous.</summary>
            public float P99ThresholdMs = 2000f;

            /// <summary>Recency decay constant lambda (1/s): <c>exp(-lambda * secondsSinceError)</c>.</summary>
            public float RecencyLambda = 0.005f;
        }

        private readonly Settings _settings;

        /// <summary>Create a scorer with the given thresholds (defaults if null).</summary>
        public FacilityPoiScorer(Settings? settings = null)
        {
            _settings = settings ?? Settings.Default;
        }

        /// <summary>
        /// Rank <paramref name="samples"/> into a descending-score POI shortlist. Deterministic.
        /// Healthy facilities below both thresholds produce no POI; an empty or null input returns an
        /// empty list.
        /// </summary>
        public IReadOnlyList<PointOfInterest> Rank(IReadOnlyList<FacilitySample>? samples)
        {
            var pois = new List<PointOfInterest>();
            if (samples == null || samples.Count == 0)
            {
                return pois;
            }

            // Factors are relative to the largest value in this batch, so the same facility can
            // score differently when other facilities change.
            float maxErrorRate = 0f;
            float maxP99 = 0f;
            for (int i = 0; i < samples.Count; i++)
            {
                if (samples[i].ErrorRate > maxErrorRate)
                {
                    maxErrorRate = samples[i].ErrorRate;
                }

                if (samples[i].P99Ms > maxP99)
                {
                    maxP99 = samples[i].P99Ms;
                }
            }

            // An all-zero batch divides by 1 instead of 0. Every ratio is then 0 and clamps up to
            // MinFactor.
            if (maxErrorRate <= 0f)
            {
                maxErrorRate = 1f;
            }

            if (maxP99 <= 0f)
            {
                maxP99 = 1f;
            }

            for (int i = 0; i < samples.Count; i++)
            {
                FacilitySample sample = samples[i];

                if (sample.IsError)
                {
                    // Example: error rate 0.2 against a batch max of 0.4 gives 0.5. At 60 s since
                    // the error, recency is exp(-0.3) ≈ 0.74, giving a score of about 37.
                    float errorRateFactor = Clamp(sample.ErrorRate / maxErrorRate, MinFactor, MaxMagnitude);
                    // The 0.1 floor is reached after ln(10)/0.005 ≈ 460 s, so an old failure still
                    // scores at least 100 × 0.1 × 0.1 = 1.
                    float recencyFactor = Clamp(Recency(sample.SecondsSinceError), MinFactor, 1f);
                    pois.Add(new PointOfInterest(
                        sample.WorldPosition,
                        WeightFailing * errorRateFactor * recencyFactor,
                        sample.FacilityId,
                        PoiReason.Failing));
                }
                else if (sample.ErrorRate >= _settings.ErrorRateThreshold)
                {
                    float errorRateFactor = Clamp(sample.ErrorRate / maxErrorRate, MinFactor, MaxMagnitude);
                    pois.Add(new PointOfInterest(
                        sample.WorldPosition,
                        WeightErrorRate * errorRateFactor,
                        sample.FacilityId,
                        PoiReason.Anomalous));
                }
                else if (sample.P99Ms >= _settings.P99ThresholdMs)
                {
                    float p99Factor = Clamp(sample.P99Ms / maxP99, MinFactor, MaxMagnitude);
                    pois.Add(new PointOfInterest(
                        sample.WorldPosition,
                        WeightLatency * p99Factor,
                        sample.FacilityId,
                        PoiReason.Anomalous));
                }
            }

            // List.Sort does not keep input order among equal scores.
            pois.Sort((a, b) => b.Score.CompareTo(a.Score));
            return pois;
        }

        /// <summary>
        /// Rank every facility into a <see cref="PoiReason.Admire"/> tour, so an autopilot with
        /// nothing wrong stays on and walks the <em>whole</em> grid rather than parking.
        /// Instrumented facilities first, busiest first within each group.
        /// </summary>
        public IReadOnlyList<PointOfInterest> RankHealthyTour(IReadOnlyList<FacilitySample>? samples)
        {
            var tour = new List<PointOfInterest>();
            if (samples == null || samples.Count == 0)
            {
                return tour;
            }

            // The sort works on a copy so the caller's list keeps its order.
            var ranked = new List<FacilitySample>(samples);
            ranked.Sort((a, b) =>
            {
                // Instrumented facilities first; busiest first within each group.
                if (a.IsInstrumented != b.IsInstrumented)
                {
                    return a.IsInstrumented ? -1 : 1;
                }

                return b.SpansPerSecond.CompareTo(a.SpansPerSecond);
            });

            for (int i = 0; i < ranked.Count; i++)
            {
                FacilitySample sample = ranked[i];

                // Descending score in sorted order, falling off gently so it stays below real trouble.
                float score = 1f / (i + 2f);
                tour.Add(new PointOfInterest(
                    sample.WorldPosition,
                    score,
                    sample.FacilityId,
                    PoiReason.Admire));
            }

            return tour;
        }

        private float Recency(float secondsSinceError)
        {
            // A negative input yields more than 1, which the caller clamps back to 1.
            return (float)Math.Exp(-_settings.RecencyLambda * secondsSinceError);
        }

        private static float Clamp(float v, float min, float max)
        {
            if (v < min)
            {
                return min;
            }

            if (v > max)
            {
                return max;
            }

            return v;
        }
    }
}
