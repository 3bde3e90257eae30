using System;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// A direct request's answer (v10-DR-S30 (4f)): the newest record, or the line
    /// that already holds it. A requester with no pod yet receives no record and
    /// self-renders.
    /// </summary>
    public sealed class LayoutReplyMessage
    {
        /// <summary>The requester's request id, echoed so it can match the reply.</summary>
        public string RequestId { get; set; } = string.Empty;

        public Guid Grid { get; set; }
        public LayoutReplyOutcome Outcome { get; set; }
        public LayoutRecordMessage? Record { get; set; }
        /// <summary>The pod fact offset the reply is current through.</summary>
        public long PodFactOffset { get; set; }
        public long ServerUtcMillis { get; set; }
        public LayoutStateMessage? States { get; set; }

        /// <summary>
        /// The reply to <paramref name="request"/> (v10-DR-S30 (4f)): the record, unless
        /// the request already holds it; then the reply only acknowledges it.
        /// </summary>
        public static LayoutReplyMessage For(
            LayoutRequestMessage request, Guid grid, LayoutRecord? current, long podFactOffset, long serverUtcMillis)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // This overload checks neither well-formedness nor states; it builds the reply
            // directly.
            return Build(request, grid, current, podFactOffset, serverUtcMillis, null);
        }

        /// <summary>
        /// As <see cref="For(LayoutRequestMessage, Guid, LayoutRecord?, long, long)"/>, plus
        /// the newest states envelope (V42-DR-2). The outcome branch stays the record's.
        /// States travel with a record outcome too, and are checked against the
        /// grid and the server's clock first. A request that is not well formed is
        /// refused (<see cref="ArgumentException.ParamName"/> == "request"); the caller
        /// does not reply to it (D-SB-2).
        /// </summary>
        public static LayoutReplyMessage For(
            LayoutRequestMessage request, Guid grid, LayoutRecord? current, long podFactOffset, long serverUtcMillis,
            LayoutStateMessage? states)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A malformed request is the producer's fault, not the publisher's: refused
            // before any envelope work or the caller's reply, so the refusal is attributable
            // (v10-DR-S30 (2b) D-SB-2).
            if (!request.IsWellFormed)
                throw new ArgumentException("The request is not well formed; refuse it and do not reply.", nameof(request));
            // Grid is compared before Verify so another grid's states are refused under the
            // parameter "states".
            if (states != null && states.Grid != grid)
                throw new ArgumentException("The states are another grid's.", nameof(states));
            // A publisher's states arrive as they left the same service: they are
            // verified against the grid and the server's clock.
            states?.Verify(grid, serverUtcMillis);
            return Build(request, grid, current, podFactOffset, serverUtcMillis, states);
        }

        /// <summary>
        /// <see cref="For(LayoutRequestMessage, Guid, LayoutRecord?, long, long, LayoutStateMessage)"/>
        /// with the states degraded to absent when those states will not verify
        /// (v42-DR-2 / ADR D-V43-1): the record this service already
        /// derived is still owed, and the refusal names why there are no states behind it.
        /// A present envelope that fails verification is "reply_states_fault", followed by
        /// the refused parameter's name when there is one (v10-DR-S30 (5)).
        /// </summary>
        public static LayoutReplyMessage ForWithStatesOrWithout(
            LayoutRequestMessage request,
            Guid grid,
            LayoutRecord? current,
            long podFactOffset,
            long serverUtcMillis,
            LayoutStateMessage? states,
            out string? statesRefusal)
        {
            // Only a malformed request throws here; a faulty states envelope is swallowed and
            // reported through statesRefusal.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (!request.IsWellFormed)
                throw new ArgumentException("The request is not well formed; refuse it and do not reply.", nameof(request));
            statesRefusal = null;
            if (states != null)
            {
                try
                {
                    // ParamName here is "Grid", so the refusal reads "reply_states_fault.Grid".
                    if (states.Grid != grid)
                        throw new ArgumentException("The states are another grid's.", nameof(states.Grid));
                    states.Verify(grid, serverUtcMillis);
                }
                catch (ArgumentException refusal)
                {
                    // A refusal with no parameter name gives the bare "reply_states_fault".
                    statesRefusal = LayoutRefusalReasons.ReplyStatesFault +
                                    (string.IsNullOrEmpty(refusal.ParamName) ? string.Empty : "." + refusal.ParamName);
                    // States are dropped but the record reply is still built.
                    states = null;
                }
            }

            return Build(request, grid, current, podFactOffset, serverUtcMillis, states);
        }

        private static LayoutReplyMessage Build(
            LayoutRequestMessage request,
            Guid grid,
            LayoutRecord? current,
            long podFactOffset,
            long serverUtcMillis,
            LayoutStateMessage? states)
        {
            var reply = new LayoutReplyMessage
            {
                RequestId = request.RequestId,
                Grid = grid,
                PodFactOffset = podFactOffset,
                ServerUtcMillis = serverUtcMillis,
                States = states,
            };
            if (current is null)
            {
                // V42-X-3: no pod fact stream, or no derivable record. The client's own
                // floor then self-renders from pod statuses; this is not an error.
                reply.Outcome = LayoutReplyOutcome.NoActivity;
                return reply;
            }

            // Not modified needs a record request holding both the current offset and the current
            // digest; the digest compares case-insensitively, and a missing offset or digest never
            // matches.
            var notModified = request.Purpose == LayoutRequestPurpose.RecordRequest
                && request.HeldFactOffset == current.FactOffset
                && string.Equals(
                    request.HeldRecordDigest,
                    LayoutDigests.Hex(current.RecordDigest),
                    StringComparison.OrdinalIgnoreCase);
            reply.Outcome = notModified ? LayoutReplyOutcome.NotModified : LayoutReplyOutcome.Record;
            // A not-modified reply carries no record; the client keeps the one it holds.
            if (!notModified)
            {
                reply.Record = LayoutRecordMessage.From(current);
            }

            return reply;
        }

    }
}
