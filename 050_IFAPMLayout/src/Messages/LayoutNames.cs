using System;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// Fixed names of the layout service's streams, guaranteed readable by consumers
    /// (v10-DR-S30 (2a) lines 454-457): <c>{exchange}:stream:{fact-message-type}</c>, and
    /// the request queue the same way.
    ///
    /// Reply addresses are session-scoped rather than derived from the request alone
    /// (v10-DR-S42 (2d)), and the request names one explicitly.
    /// </summary>
    public static class LayoutNames
    {
        /// <summary>The fact stream: one per layout service, bound to its exchange
        /// (v10-DR-S30 (2i)).</summary>
        public static string FactStream(string exchange)
            => $"{Exchange(exchange)}:stream:{typeof(LayoutFactMessage).FullName}";

        /// <summary>The service's request queue, one per service.</summary>
        public static string RequestQueue(string exchange)
            => $"{Exchange(exchange)}:{typeof(LayoutRequestMessage).FullName}";

        /// <summary>The routing key a request goes out under: the request type and its
        /// grid.</summary>
        public static string RequestKey(Guid grid) => $"{typeof(LayoutRequestMessage).FullName}.{grid:N}";

        public static string FactKey(Guid grid) => $"{typeof(LayoutFactMessage).FullName}.{grid:N}";

        /// <summary>The record cache's routing key (v10-DR-S30 (4b)).</summary>
        public static string RecordKey(Guid grid) => $"layout.record.{grid:N}";

        /// <summary>The routing key of the newest states envelope.</summary>
        public static string StateKey(Guid grid) => $"layout.state.{grid:N}";

        /// <summary>A per-request reply address supplied by svc-8's QueueSession.</summary>
        public static string ReplyKey(string key)
            => !string.IsNullOrEmpty(key) && key.Length >= 32
                ? "layout.reply." + key
                : throw new ArgumentException("A reply key has at least 128 random bits (32 hex digits).", nameof(key));

        /// <summary>A reply routing key is a lower-case version-4 GUID in its hyphenated form.</summary>
        public static bool IsValidReplyKey(string? routingKey)
        {
            // Only the 36-character hyphenated form passes; a null key fails here too.
            if (routingKey is not { Length: 36 })
                return false;
            for (var i = 0; i < routingKey.Length; i++)
            {
                var c = routingKey[i];
                // Hyphens sit at positions 8, 13, 18 and 23 of the 8-4-4-4-12 layout; every other
                // character must be lower-case hex.
                if (i is 8 or 13 or 18 or 23)
                {
                    if (c != '-')
                        return false;
                }
                else if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                {
                    return false;
                }
            }
            // Position 14 is the version digit and position 19 the variant, which must be 8, 9, a
            // or b; for example "…-4xxx-9xxx-…" passes and "…-1xxx-…" fails.
            return routingKey[14] == '4' && (routingKey[19] is '8' or '9' or 'a' or 'b');
        }

        /// <summary>
        /// Whitespace-only exchanges are refused too, so no stream or queue name starts with a
        /// blank prefix.
        /// </summary>
        private static string Exchange(string exchange)
            => string.IsNullOrWhiteSpace(exchange) ? throw new ArgumentException("An exchange is required.", nameof(exchange)) : exchange;
    }
}
