#nullable enable

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// The served pairing claim. The recorded anchor and algorithm version
    /// are facts the client serves back — never a proven identity.
    /// </summary>
    public sealed class LayoutTakeAnchor
    {
        /// <summary>
        /// Digest and version may be null, and they are stored as given.
        /// </summary>
        public LayoutTakeAnchor(string? anchorRecordDigest, long anchorFactOffset, string? algorithmVersion)
        {
            AnchorRecordDigest = anchorRecordDigest;
            AnchorFactOffset = anchorFactOffset;
            AlgorithmVersion = algorithmVersion;
        }

        public string? AnchorRecordDigest { get; }
        public long AnchorFactOffset { get; }
        public string? AlgorithmVersion { get; }

        /// <summary>
        /// The displayed record's digest/fact-offset/version, or <see langword="null"/> when
        /// nothing displayed yet — that is, no claim, never a default anchor.
        /// </summary>
        public static LayoutTakeAnchor? Of(AcceptedLayoutRecord? displayed)
        {
            // Reads the algorithm version from Record rather than from the accepted wrapper,
            // because the wrapper does not expose it.
            return displayed is null ? null : new LayoutTakeAnchor(displayed.RecordDigestHex, displayed.FactOffset, displayed.Record.AlgorithmVersion);
        }
    }
}
