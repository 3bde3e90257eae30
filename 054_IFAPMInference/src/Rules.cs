namespace IF.APM.Inference
{
    /// <summary>Versioned identifiers for the inference rules.</summary>
    /// <remarks>
    /// An identifier names an inference rule together with its version. When a rule's revised
    /// behaviour can alter what it says, the rule takes a new identifier rather than mutating
    /// under an old one. An answer can then be
    /// related to the rule behaviour that produced it.
    /// </remarks>
    public static class Rules
    {
        /// <summary>
        /// The rule that says nothing has ever read a destination.
        /// </summary>
        public const string NoConsumer = "no-consumer/v1";

        /// <summary>
        /// The rule that says nothing has ever reported in from an address.
        /// </summary>
        public const string NoServer = "no-server/v1";

        /// <summary>
        /// The rule that says something that used to read a destination has gone quiet.
        /// </summary>
        public const string NotConsuming = "not-consuming/v1";

        /// <summary>
        /// The rule naming an expectation: something that usually makes a call on a schedule
        /// has missed it.
        /// </summary>
        public const string ExpectedCallerSilent = "expected-caller-silent/v1";

        /// <summary>
        /// The rule that says something has been called regularly and has stopped answering
        /// while its callers keep calling it.
        /// </summary>
        public const string NotAnswering = "not-answering/v1";

        /// <summary>
        /// The tag for a destination that nothing has read
        /// in the time it has been watched.
        /// </summary>
        public const string UnreadTag = "unread";

        /// <summary>
        /// The sentence for a destination that nothing has read in the time it has been watched.
        /// </summary>
        public const string UnreadSentence =
            "nothing has read this queue in the time it has been watched";

        /// <summary>
        /// The tag for an address that nothing has reported in from in the time it has been
        /// watched.
        /// </summary>
        public const string UnansweredTag = "unanswered";

        /// <summary>
        /// The sentence for an address that nothing has reported in from in the time it has
        /// been watched.
        /// </summary>
        public const string UnansweredSentence =
            "nothing has answered this address in the time it has been watched";

        /// <summary>The tag for an answerer that has gone quiet.</summary>
        public const string NotAnsweringTag = "not-answering";

        /// <summary>
        /// The sentence for something that answered and has gone quiet.
        /// </summary>
        public const string StoppedAnsweringSentence =
            "it used to answer these calls and has gone quiet while callers keep calling";

        /// <summary>
        /// The tag for a destination with no read observed.
        /// </summary>
        public const string NoConsumerTag = "no-consumer";

        /// <summary>
        /// The tag for an address with no answer observed.
        /// </summary>
        public const string NoServerTag = "no-server";

        /// <summary>
        /// The tag for a destination whose reader has gone quiet.
        /// </summary>
        public const string NotConsumingTag = "not-consuming";

        /// <summary>
        /// The sentence for an expectation that a caller is missing.
        /// </summary>
        public const string ExpectedCallerSilentSentence =
            "it usually makes this call on a schedule and missed the last one; " +
            "this is a learned expectation, not something seen";

        /// <summary>
        /// The sentence for a reason that has no sentence of its own.
        /// </summary>
        public const string UnspecifiedSentence = "inferred from other services' spans";

        /// <summary>
        /// Returns the page-facing tag for a reason, or <c>null</c> when there is none.
        /// </summary>
        public static string TagFor(PhantomReason reason)
        {
            // Expected-caller-silent has no tag and falls to the default, so callers must accept
            // null.
            switch (reason)
            {
                case PhantomReason.NeverConsumed: return NoConsumerTag;
                case PhantomReason.NeverAnswered: return NoServerTag;
                case PhantomReason.StoppedConsuming: return NotConsumingTag;
                case PhantomReason.StoppedAnswering: return NotAnsweringTag;
                case PhantomReason.UnreadWhileWatched: return UnreadTag;
                case PhantomReason.UnansweredWhileWatched: return UnansweredTag;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the sentence that says why something never appears.
        /// </summary>
        public static string SentenceFor(PhantomReason reason)
        {
            // A reason with no case here gets the generic sentence rather than an error.
            switch (reason)
            {
                case PhantomReason.NeverConsumed: return "nothing has ever read this queue";
                case PhantomReason.NeverAnswered: return "callers reference it but it has never reported in";
                case PhantomReason.StoppedConsuming: return "it used to read this queue and has gone quiet while messages keep arriving";
                case PhantomReason.ExpectedCallerSilent: return ExpectedCallerSilentSentence;
                case PhantomReason.StoppedAnswering: return StoppedAnsweringSentence;
                case PhantomReason.UnreadWhileWatched: return UnreadSentence;
                case PhantomReason.UnansweredWhileWatched: return UnansweredSentence;
                default: return UnspecifiedSentence;
            }
        }
    }
}
