namespace IF.Unity.Assistant.Scripts
{
    using System;
    using System.Collections.Generic;
    using IF.AI.Assistant.Abstractions.Tools;
    using IF.Unity.Engine.Scripts;

    /// <summary>
    ///     What the user is shown before anything runs.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Every place that shows a request derives it from the same request through this class rather than writing
    ///         it twice, so they cannot say different things about what is being asked.
    ///     </para>
    ///     <para>
    ///         It is plain C# rather than Unity code so that what is shown can be tested without a scene, and so that
    ///         the rule about a payload too large to show is written once rather than left to each place that shows one.
    ///     </para>
    /// </remarks>
    public sealed class ToolApprovalView
    {
        /// <summary>
        ///     The largest payload shown inline.
        /// </summary>
        /// <remarks>
        ///     <para>
        ///         A payload over this is shown as clipped, and the request can only be denied, because approving
        ///         something that was not read in full is not an approval.
        ///     </para>
        /// </remarks>
        public const int MaxParameterLength = 16384;

        /// <summary>
        ///     The longest a tool's name is shown.
        /// </summary>
        private const int MaxNameLength = 128;

        /// <summary>
        ///     The longest the description of what an agent was asked to do is shown.
        /// </summary>
        private const int MaxContextLength = 256;

        private ToolApprovalView(string title, string question, IReadOnlyList<string> facts, string arguments,
            bool canApprove, string blocked)
        {
            this.Title      = title;
            this.Question  = question;
            this.Facts      = facts;
            this.Arguments  = arguments;
            this.CanApprove = canApprove;
            this.Blocked    = blocked;
        }

        /// <summary>
        ///     Gets what is being decided on when it is not a question about a tool at all, or null for a tool request.
        /// </summary>
        /// <remarks>
        ///     Set by <see cref="ForQuestion" />.
        /// </remarks>
        public string? Title { get; }

        /// <summary>
        ///     Gets the question itself, one sentence.
        /// </summary>
        public string Question { get; }

        /// <summary>
        ///     Gets who asked and what about, one line each.  Never more than two.
        /// </summary>
        public IReadOnlyList<string> Facts { get; }

        /// <summary>
        ///     Gets exactly what would be passed to the tool.
        /// </summary>
        /// <remarks>
        ///     Always present, because approving a tool without seeing its arguments is not an approval.  When the
        ///     payload is too large to show it is clipped, and <see cref="CanApprove" /> is false.
        /// </remarks>
        public string Arguments { get; }

        /// <summary>
        ///     Gets a value indicating whether the request may be answered with allow.
        /// </summary>
        public bool CanApprove { get; }

        /// <summary>
        ///     Gets why it cannot be answered, or null when it can.
        /// </summary>
        public string? Blocked { get; }

        /// <summary>
        ///     Describes a tool request.
        /// </summary>
        /// <param name="request">The request the agent made.</param>
        /// <returns>What to show for it.</returns>
        public static ToolApprovalView ForTool(ToolInvocationRequest request)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The name is cleaned and clipped before it goes into the sentence; a name of 200
            // characters shows its first 128 followed by "...".
            var name = Line(request.ToolName, MaxNameLength);

            var facts = new List<string>
                        {
                            // Who asked.  For a background task this is the one thing that tells the user it is not
                            // their own prompt they have to account for.
                            string.IsNullOrWhiteSpace(request.AgentContext)
                                ? ToolApprovalWords.AskedByThisConversation
                                : ToolApprovalWords.AskedByBackgroundTask(Line(request.AgentContext, MaxContextLength)),

                            // Risk is described in words, so the modal is readable without colour.
                            ToolApprovalWords.RiskIs(request.Risk),
                        };

            var parameters = request.FullParameters;
            string arguments;
            string? blocked = null;

            // An empty string counts as missing here, so the summary is shown and the request can
            // only be denied.
            if (string.IsNullOrEmpty(parameters))
            {
                // Without the full parameters the request cannot be read in full: the summary is shown in their
                // place, and the request can only be denied.
                arguments = string.IsNullOrWhiteSpace(request.ParameterSummary)
                                ? ToolApprovalWords.NoDetails
                                : UntrustedText.ForPlainLabel(request.ParameterSummary);
                blocked = ToolApprovalWords.CannotAllowIncomplete;
            }
            else if (parameters.Length > MaxParameterLength)
            {
                // Clipped: what was not shown cannot be approved.
                arguments = UntrustedText.ForPlainLabel(parameters.Substring(0, MaxParameterLength));
                blocked = ToolApprovalWords.CannotAllowTooLong;
            }
            else
            {
                arguments = UntrustedText.ForPlainLabel(parameters);
            }

            // CanApprove follows from blocked alone, so any reason given to block also stops an
            // allow.
            return new ToolApprovalView(null, ToolApprovalWords.Runs(name), facts, arguments, blocked is null, blocked);
        }

        /// <summary>
        ///     Describes a question that is not about a tool.
        /// </summary>
        /// <param name="title">What the dialog is about, or null for the generic one.</param>
        /// <param name="question">The question asked.</param>
        /// <param name="details">What is being decided on, plainly.</param>
        /// <returns>What to show for it.</returns>
        /// <remarks>
        ///     <para>
        ///         Unlike <see cref="ForTool" /> this is never denied because it was clipped: its value is already as
        ///         short as it can get, so there is nothing to have hidden in the middle of it.
        ///     </para>
        /// </remarks>
        public static ToolApprovalView ForQuestion(string? title, string question, string details)
        {
            // No facts and always approvable; the details are not clipped here.
            return new ToolApprovalView(
                title is null ? null : Line(title, MaxContextLength),
                UntrustedText.ForPlainLabel(question),
                Array.Empty<string>(),
                string.IsNullOrWhiteSpace(details)
                    ? ToolApprovalWords.NoDetails
                    : UntrustedText.ForPlainLabel(details),
                true,
                null);
        }

        /// <summary>
        ///     Makes an untrusted value safe to show on one line, clipped to <paramref name="max" /> characters.
        /// </summary>
        /// <remarks>
        ///     <para>
        ///         The name and context come from outside the Core - a plugin's tool, the title of a task - and are
        ///         put into the sentences shown, so they are cleaned and shortened first.
        ///     </para>
        /// </remarks>
        private static string Line(string text, int max)
        {
            var safe = UntrustedText.ForPlainLabel(text, false).Trim();
            // Clipped after trimming, and the "..." is added on top, so the result can run three
            // characters past max.
            return safe.Length > max ? safe.Substring(0, max) + "..." : safe;
        }
    }
}
