namespace IF.Unity.Companion.Scripts
{
    using UnityEngine;

    /// <summary>
    /// A snapshot of one facility's health for the POI scorer. A plain data transfer object with no
    /// Unity-engine dependency (only <see cref="Vector3"/>), so it is trivially constructible in tests.
    ///
    /// POI catalog: SP-059.
    /// </summary>
    public readonly struct FacilitySample
    {
        /// <summary>Create a sample snapshot for one facility.</summary>
        public FacilitySample(
            string facilityId,
            Vector3 worldPosition,
            bool isError,
            float errorRate,
            float p99Ms,
            float spansPerSecond,
            float secondsSinceError,
            bool isInstrumented)
        {
            // Values are stored unchecked. The scorer reads SecondsSinceError only when IsError is
            // set, and SpansPerSecond only for healthy-tour order.
            FacilityId = facilityId;
            WorldPosition = worldPosition;
            IsError = isError;
            ErrorRate = errorRate;
            P99Ms = p99Ms;
            SpansPerSecond = spansPerSecond;
            // Larger values decay the failing score. With the default lambda, recency hits its 0.1
            // floor after about 460 s.
            SecondsSinceError = secondsSinceError;
            IsInstrumented = isInstrumented;
        }

        /// <summary>Facility identifier preserved through to the POI.</summary>
        public string FacilityId { get; }

        /// <summary>World-space position of the facility.</summary>
        public Vector3 WorldPosition { get; }

        /// <summary>True while the facility is reporting errors.</summary>
        public bool IsError { get; }

        /// <summary>Error rate fraction 0-1.</summary>
        public float ErrorRate { get; }

        /// <summary>p99 latency in milliseconds (drives "running slow" thresholding).</summary>
        public float P99Ms { get; }

        /// <summary>Live spans/sec (orders the healthy tour, busiest first).</summary>
        public float SpansPerSecond { get; }

        /// <summary>Seconds since the facility last errored (recency decay input).</summary>
        public float SecondsSinceError { get; }

        /// <summary>Whether the facility is instrumented.</summary>
        public bool IsInstrumented { get; }
    }
}
