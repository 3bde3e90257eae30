using System;
using System.Linq;
using System.Runtime.Serialization;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// What a display client supplies with its request (v10-DR-S30 (4f)). The holding
    /// names the record by its fact offset and record digest together, so one that
    /// outlived a layout-version change — an offset re-issued against a different
    /// record — can never satisfy "not modified" on the bare offset.
    /// </summary>
    public sealed class LayoutRequestMessage
    {
        public const int MaxClientVersionLength = 32;

        /// <summary>
        /// The reply key was supplied by svc-8's source-bound QueueSession. The
        /// envelope carries the same value end-to-end for correlation.
        /// </summary>
        public string ReplyToRoutingKey { get; set; } = string.Empty;

        public string RequestId { get; set; } = string.Empty;

        [IgnoreDataMember]
        public bool HasValidReplyKey => LayoutNames.IsValidReplyKey(ReplyToRoutingKey);

        /// <summary>
        /// Returns false with an empty key whenever the routing key is not a valid lower-case
        /// version-4 GUID.
        /// </summary>
        public bool TryGetReplyKey(out string replyKey)
        {
            replyKey = HasValidReplyKey ? ReplyToRoutingKey : string.Empty;
            return replyKey.Length > 0;
        }
        public string ClientVersion { get; set; } = string.Empty;

        public LayoutRequestPurpose Purpose { get; set; }

        /// <summary>
        /// The held record's fact offset and digest together (v10-DR-S30 (4f)): a reply
        /// is "not modified" only when both match the current record.
        /// </summary>
        public long? HeldFactOffset { get; set; }

        public string? HeldRecordDigest { get; set; }

        /// <summary>
        /// RequestId must be exactly 32 lower-case hex digits, the length of NewRequestId's "N"
        /// form; the held digest, when present, must be 64.
        /// </summary>
        [IgnoreDataMember]
        public bool IsWellFormed
            => IsLowerHex(RequestId, MaxClientVersionLength)
               && (HeldRecordDigest is null || IsLowerHex(HeldRecordDigest, 64))
               && (ClientVersion is null
                   || (ClientVersion.Length <= MaxClientVersionLength
                       && ClientVersion.All(IsVersionChar)))
               && Enum.IsDefined(typeof(LayoutRequestPurpose), Purpose)
               && HeldFactOffset is null or >= 0;

        private static bool IsVersionChar(char c)
            => c is >= '0' and <= '9'
                or >= 'a' and <= 'z'
                or >= 'A' and <= 'Z'
                or '.' or '+' or '-';

        public static string NewRequestId() => Guid.NewGuid().ToString("N");

        private static bool IsLowerHex(string? value, int length)
        {
            if (value is null || value.Length != length)
            {
                return false;
            }

            foreach (var c in value)
            {
                if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Guid.NewGuid gives the lower-case hyphenated version-4 form that IsValidReplyKey
        /// accepts.
        /// </summary>
        public static string NewReplyToRoutingKey() => Guid.NewGuid().ToString();
    }
}
