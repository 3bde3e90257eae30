/*
 * Forwards each static call to one ArrivalDiagnostics instance built once when the class is
 * initialized, so the Enabled flag and every Format overload act on the same shared state across
 * the process.
 */
using System.Collections.Generic;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// The process-wide arrival diagnostics: one shared <see cref="ArrivalDiagnostics"/>, and the switch every
    /// armature reads.
    /// </summary>
    public static class ArrivalLog
    {
        private static readonly ArrivalDiagnostics Diagnostics = new ArrivalDiagnostics();

        /// <summary>
        /// Holds no state of its own: setting it writes the shared instance's flag, so callers such
        /// as SimpleTransient.Teleport see the change at their next check.
        /// </summary>
        public static bool Enabled
        {
            get => Diagnostics.Enabled;
            set => Diagnostics.Enabled = value;
        }

        public static string Format(ArrivalReport report) => Diagnostics.Format(report);

        public static string Format(ArrivalOutcome outcome) => Diagnostics.Format(outcome);

        public static string Format(StandingIncident incident) => Diagnostics.Format(incident);

        public static string Format(FallIncident fall) => Diagnostics.Format(fall);

        public static string FormatFrames(string transient, IReadOnlyList<ArrivalFrame> frames, int count)
            => Diagnostics.FormatFrames(transient, frames, count);
    }
}
