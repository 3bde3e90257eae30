/*
 * Holds the fixed caps that LayoutFact and LayoutRecord check when building or verifying: node,
 * edge and merge counts, UTF-8 lengths of ids and algorithm versions, and display-time allowances.
 */
using IF.APM.Layout.Encoding;
using System.Text;

namespace IF.APM.Layout
{
    /// <summary>
    /// The fixed bounds the layout contract holds.
    /// </summary>
    public static class LayoutLimits
    {
        public const int MaxNodes = 500;
        public const int MaxEdges = 2000;
        public const int MaxMerges = 500;
        /// <summary>
        /// Counted in UTF-8 bytes, not chars, so 128 two-byte characters exactly reach this cap and
        /// still pass.
        /// </summary>
        public const int MaxIdBytes = 256;
        public const int MaxRuleIdBytes = 64;
        public const long DefaultMinSubjectAgeMs = 7 * 24 * 60 * 60 * 1000L;              // 7 days
        public const long MaxStateAheadMs = 5 * 60 * 1000L;                              // 5 minutes
        public const int MaxAliases = 2000;
        public const long MinPlausibleUnixMs = 1577836800000L;                          // 2020-01-01
        public const long MaxPlausibleUnixMs = 4102444800000L;                          // 2100-01-01
        public const int MaxAlgorithmVersionBytes = 32;
        /// <summary>
        /// IsWithinDisplayBound lets a record's effective display time run at most this far past
        /// the client clock.
        /// </summary>
        public const long MaxDisplayAheadMs = 5000L;                                    // 5 seconds
        /// <summary>
        /// Build rejects a display delay D outside 0 to this value inclusive.
        /// </summary>
        public const long MaxDisplayDelayMs = 3600000L;                                 // 1 hour

        /// <summary>The UTF-8 byte count of a value.</summary>
        internal static int Utf8Bytes(string value) { return System.Text.Encoding.UTF8.GetByteCount(value); }
    }
}
