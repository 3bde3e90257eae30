namespace IF.Unity.Companion.Scripts
{
    /// <summary>
    /// Why an autopilot destination is interesting. <see cref="Failing"/> and <see cref="Anomalous"/>
    /// are troubles; <see cref="Scenic"/> is the no-POI fallback. <see cref="Admire"/> is used when the
    /// grid is healthy: the autopilot tours the quiet buildings, lingering at each long enough to read
    /// as admiration. It scores below any trouble.
    ///
    /// POI catalog: SP-059.
    /// </summary>
    public enum PoiReason
    {
        /// <summary>A facility is currently reporting errors; highest: something is on fire now.</summary>
        Failing,

        /// <summary>Healthy but anomalous: error rate or p99 latency at or above its threshold.</summary>
        Anomalous,

        /// <summary>No POI qualifies; Companion holds where she is.</summary>
        Scenic,

        /// <summary>
        /// A healthy facility, visited in a calm tour when nothing is failing.
        /// </summary>
        Admire,

        /// <summary>The healthy tour's reason as the idle exploration reads it (a healthy fleet frames the scenic camera).</summary>
        Healthy = Admire,
    }
}
