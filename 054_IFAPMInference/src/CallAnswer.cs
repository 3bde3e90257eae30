using System;
using IF.APM.Identity;

namespace IF.APM.Inference
{
    /// <summary>
    /// The call half of a cross-service hop: the caller's client span and the name it assumed for the hop.
    /// </summary>
    /// <remarks>
    /// The answer serving the call is linked to it by <c>(trace id, span id)</c>, with no matching on content.
    /// <para>
    /// A call always names a host, a landing host, or both.
    /// </para>
    /// </remarks>
    public sealed class CallHalf
    {
        /// <summary>
        /// Creates the call half.
        /// </summary>
        /// <param name="spanId">The call's own span id.</param>
        /// <param name="at">When the hop was made.</param>
        /// <param name="host">The authority as authored, where the URI names one.</param>
        /// <param name="landingHost">The endpoint's address the call resolved to, where it resolved to one.</param>
        public CallHalf(string spanId, DateTimeOffset at, string host, string landingHost)
        {
            // A null span id becomes empty, which the link index treats as no span, so such a call
            // never waits for an answer.
            SpanId = spanId ?? string.Empty;
            At = at;
            // Blank names count as absent, so whitespace alone cannot satisfy the host-or-landing
            // rule below.
            Host = string.IsNullOrWhiteSpace(host) ? null : host;
            LandingHost = string.IsNullOrWhiteSpace(landingHost) ? null : landingHost;

            // A call with neither name has nothing to attribute an answer to, so it is refused
            // here rather than left waiting in the index.
            if (Host == null && LandingHost == null)
            {
                throw new ArgumentException("A call waits for an answer only for a host.", nameof(host));
            }
        }

        /// <summary>
        /// The call's own span id, the matching key the answer carries.
        /// </summary>
        public string SpanId { get; }

        /// <summary>
        /// When the hop was made.
        /// </summary>
        public DateTimeOffset At { get; }

        /// <summary>
        /// The authority as the caller authored it, null where the caller declared no host.
        /// </summary>
        public string Host { get; }

        /// <summary>
        /// The endpoint's address, for a call that resolved to one.
        /// </summary>
        public string LandingHost { get; }
    }

    /// <summary>
    /// The answer half of a cross-service hop: the server span that answered a call, and the name it answered
    /// as.
    /// </summary>
    public sealed class AnswerHalf
    {
        /// <summary>
        /// Creates the answer half.
        /// </summary>
        /// <param name="spanId">The answering service's own span id.</param>
        /// <param name="at">When the request arrived.</param>
        /// <param name="answeredAs">The identity the answering service resolved for itself, as authored.</param>
        public AnswerHalf(string spanId, DateTimeOffset at, ServiceIdentity answeredAs)
        {
            // A null span id is stored as empty so ordinal tie-breaking in AnswerFollowsCall never
            // meets null.
            SpanId = spanId ?? string.Empty;
            At = at;
            // AnsweredAs may be null; nothing here checks it.
            AnsweredAs = answeredAs;
        }

        /// <summary>
        /// The answering service's own span id.
        /// </summary>
        public string SpanId { get; }

        /// <summary>
        /// When the request arrived.
        /// </summary>
        public DateTimeOffset At { get; }

        /// <summary>
        /// The identity the answering service resolved for itself.
        /// </summary>
        public ServiceIdentity AnsweredAs { get; }
    }

    /// <summary>
    /// A call linked to the answer it was served by.
    /// </summary>
    public sealed class CallAnswer
    {
        /// <summary>
        /// Creates a linked pair.
        /// </summary>
        /// <param name="call">The call half.</param>
        /// <param name="answer">The answer half.</param>
        public CallAnswer(CallHalf call, AnswerHalf answer)
        {
            // Both halves are required, so a pair always carries a call and an answer.
            Call = call ?? throw new ArgumentNullException(nameof(call));
            // The answer half is mandatory for the same reason as the call half: a linked pair is
            // never partial.
            Answer = answer ?? throw new ArgumentNullException(nameof(answer));
        }

        /// <summary>
        /// The call half.
        /// </summary>
        public CallHalf Call { get; }

        /// <summary>
        /// The answer half.
        /// </summary>
        public AnswerHalf Answer { get; }

        /// <summary>
        /// Whether the answer's stamp follows the call's, ties broken by ordinal span id.
        /// </summary>
        public bool AnswerFollowsCall => Answer.At > Call.At
                                         || (Answer.At == Call.At && string.CompareOrdinal(Answer.SpanId, Call.SpanId) > 0);
    }
}
