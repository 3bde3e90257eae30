using System;
using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// What a call to <see cref="EulaAcceptanceGate.Accept"/> achieved:
    /// the record written and the exceptions of any sink that failed to
    /// record it.
    /// </summary>
    public sealed class EulaAcceptanceOutcome
    {
        public EulaAcceptanceOutcome(
            EulaAcceptanceRecord record,
            IReadOnlyList<Exception> failures)
        {
            Record = record;
            // A null failure list is read as none, so IsFullyRecorded is then true.
            Failures = failures ?? Array.Empty<Exception>();
        }

        public EulaAcceptanceRecord Record { get; }

        public IReadOnlyList<Exception> Failures { get; }

        /// <summary>
        /// True only when every sink, the store included, recorded without throwing.
        /// </summary>
        public bool IsFullyRecorded => Failures.Count == 0;
    }
}
