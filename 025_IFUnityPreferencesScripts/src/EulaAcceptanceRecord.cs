using System;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// One act of somebody agreeing to a version of a legal document.
    ///
    /// Recording which document and which version, besides who and when,
    /// lets a later reader see exactly what was in force when somebody
    /// clicked Accept.
    /// </summary>
    public class EulaAcceptanceRecord
    {
        public string User;
        public string UserSource;
        public string Machine;
        public string DocumentId;
        public string Version;

        /// <summary>UTC.</summary>
        public DateTime AcceptedAtUtc;

        /// <summary>
        /// True when the record names who, which document, which version
        /// and when.
        ///
        /// A half-written record must not satisfy the gate: "accepted
        /// something at some point" is not accepting this version of
        /// this document.
        /// </summary>
        public bool IsComplete()
        {
            // Machine and UserSource are not required; a record without them still counts as
            // complete.
            return !string.IsNullOrWhiteSpace(User)
                && !string.IsNullOrWhiteSpace(DocumentId)
                && !string.IsNullOrWhiteSpace(Version)
                && AcceptedAtUtc != default;
        }

        /// <summary>True when this record is a recorded agreement to
        /// <paramref name="document"/> at exactly its version.</summary>
        public bool Accepts(EulaDocument document)
        {
            // Null is answered false rather than thrown, so a scan over stored records never fails
            // on it.
            if (document == null) return false;

            return IsComplete()
                && string.Equals(DocumentId, document.DocumentId, StringComparison.Ordinal)
                && string.Equals(Version, document.Version, StringComparison.Ordinal);
        }
    }
}
