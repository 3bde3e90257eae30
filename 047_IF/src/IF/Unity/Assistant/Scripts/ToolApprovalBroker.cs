namespace IF.Unity.Assistant.Scripts
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using IF.AI.Assistant.Abstractions.Tools;
    using IF.Unity.Assistant.Tools;
    using Microsoft.Extensions.Logging;

    /// <summary>
    ///     Lets Tessa's own agent request approval for tools it wants to use.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The agent's permission policy is fail-safe until something answers it: a request made before an approval
    ///         surface is connected is denied, and a request that is never answered is denied rather than waited on
    ///         forever.  This class is the answer for the Unity client.
    ///     </para>
    ///     <para>
    ///         A request is refused when no surface is connected (the fail-safe default), when the user declines, and
    ///         when the wait runs out.  The log says which of these it was.
    ///     </para>
    ///     <para>
    ///         The surface is supplied after construction rather than injected, because it is a line of the startup
    ///         sequence rather than a service: the dependency container is built before the chat window exists, so
    ///         everything the container resolves has to be usable without one.
    ///     </para>
    /// </remarks>
    public sealed class ToolApprovalBroker
        : IOperationApproval
    {
        /// <summary>
        ///     How long to wait for an answer.  Past this, nobody is there and the call is denied.
        /// </summary>
        private static readonly TimeSpan PromptTimeout = TimeSpan.FromMinutes(2);
        private readonly ILogger<ToolApprovalBroker> _logger;
        private readonly ToolApprovalPolicyMap _policies;

        /// <summary>
        ///     <see langword="null" /> until a surface connects, in which case every request is denied.
        /// </summary>
        /// <remarks>
        ///     The action shows the request and reports the user's answer.
        /// </remarks>
        private Action<ToolInvocationRequest, Action<bool>>? _ask;

        /// <summary>
        ///     Guards <see cref="_asking" />; never taken across an await.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        ///     The decision already being worked out for each question, so that the same request is asked once.
        /// </summary>
        /// <remarks>
        ///     One segment of a turn can be denied, re-planned, and the same tool asked for again before the previous
        ///     prompt has been answered; each would open its own prompt and they would be answered out of order.  The key
        ///     is the tool and its full parameters, so a different call to the same tool is asked separately.  Entries
        ///     leave once their decision has been reported.
        /// </remarks>
        private readonly Dictionary<string, Task<ApprovalOutcome>> _asking =
            new Dictionary<string, Task<ApprovalOutcome>>(StringComparer.Ordinal);

        /// <summary>
        ///     Initializes a new instance of the <see cref="ToolApprovalBroker" /> class.
        /// </summary>
        /// <param name="policies">The per-agent policies that may be forgotten.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="policies" /> is <see langword="null" />.
        /// </exception>
        public ToolApprovalBroker(
            ToolApprovalPolicyMap policies,
            ILogger<ToolApprovalBroker>? logger = null)
        {
            // The logger is optional; every log call below goes through ?. so a broker built
            // without one still answers.
            this._policies = policies ?? throw new ArgumentNullException(nameof(policies));
            this._logger   = logger;
        }

        /// <summary>
        ///     Connects the approval surface, or disconnects it with <see langword="null" />.
        /// </summary>
        /// <remarks>
        ///     The action shows the request and reports the user's answer; the broker never answers on the user's behalf.
        ///     Whether an allowed answer is remembered for the session is decided by the policy map, not by the surface.
        /// </remarks>
        /// <param name="ask">Shows the request; receives whether the user allowed it.</param>
        public void Connect(Action<ToolInvocationRequest, Action<bool>>? ask)
        {
            // Read once per request in AskAsync, so connecting or disconnecting only affects
            // requests asked after it; a prompt already shown keeps the surface it was shown on.
            this._ask = ask;
        }

        /// <inheritdoc />
        public Task<ApprovalOutcome> RequestApprovalAsync(
            ToolInvocationRequest request,
            CancellationToken cancellationToken)
        {
            // Checked before the question key is built, because Question reads ToolName.Length and
            // would throw on a null request or name.
            if (request is null || string.IsNullOrWhiteSpace(request.ToolName))
            {
                // A request failing to say what it is is refused straight away.
                this._logger?.LogWarning("Tool approval asked for with no tool named; denying.");
                return Task.FromResult(ApprovalOutcome.Deny(false));
            }

            var question = Question(request);

            // The lookup and the insert happen under one lock so two callers with the same
            // question cannot both miss and open two prompts.
            lock (this._gate)
            {
                if (this._asking.TryGetValue(question, out var pending))
                {
                    // A duplicate shares the first caller's task, so both get the same outcome;
                    // the second caller's cancellation token is not observed.
                    return pending;
                }

                // AskAsync runs synchronously up to its first await while the lock is held, so the
                // surface callback is invoked inside the lock and must not call back into this
                // broker on the same thread.
                var task = this.AskAsync(request, cancellationToken);
                this._asking[question] = task;
                // If the task has already finished, for example denied at once with no surface,
                // this continuation runs immediately and removes the entry just added, so nothing
                // is left behind.
                task.ContinueWith(
                    _ =>
                    {
                        lock (this._gate)
                        {
                            this._asking.Remove(question);
                        }
                    },
                    TaskContinuationOptions.ExecuteSynchronously);
                return task;
            }
        }

        /// <summary>
        /// The length prefix keeps the name and the parameters apart: "ab" + "c..." gives
        /// "2:abc..." while "abc" + "..." gives "3:abc...", so they never share a key.
        /// </summary>
        private static string Question(ToolInvocationRequest request)
        {
            // FullParameters wins over the summary, so two calls with the same summary but
            // different full parameters are asked separately.
            return request.ToolName.Length.ToString(CultureInfo.InvariantCulture)
                   + ":"
                   + request.ToolName
                   + (request.FullParameters ?? request.ParameterSummary ?? string.Empty);
        }

        private async Task<ApprovalOutcome> AskAsync(
            ToolInvocationRequest request,
            CancellationToken cancellationToken)
        {
            var ask = this._ask;

            if (ask is null)
            {
                // The broker's fail-safe default: nobody has been asked, because nobody is connected.
                this._logger?.LogWarning(
                    "No approval surface connected; denying {Tool} (fail-closed).",
                    request.ToolName);
                return ApprovalOutcome.Deny(false);
            }

            // Continuations run asynchronously so that the surface's answer callback, often on the
            // Unity main thread, does not go on to run the rest of this method inline.
            var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Tells a user's answer apart from the timeout or cancellation below, which also
            // completes the task with false.
            var answeredByHand = false;
            // The prompt is shown before the timeout starts, so the two minutes count from when
            // the request was handed to the surface.
            ask(
                request,
                allow =>
                {
                    answeredByHand = true;
                    // TrySetResult, not SetResult: whichever of the answer, the timeout or
                    // cancellation comes first wins, and a late answer is ignored without
                    // throwing.
                    answered.TrySetResult(allow);
                });

            // Linked so that either the caller cancelling or PromptTimeout elapsing ends the wait;
            // both are reported as a refusal rather than an exception.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(PromptTimeout);

            // Disposing the registration on return keeps a later cancel from touching a task that
            // is already complete.
            using var registration = linked.Token.Register(() => answered.TrySetResult(false));

            if (!await answered.Task.ConfigureAwait(false))
            {
                // Say which of the two it was: a wait that ran out is not a decline.
                if (answeredByHand)
                {
                    this._logger?.LogInformation("{Tool} was not approved.", request.ToolName);
                    return ApprovalOutcome.Deny(false);
                }

                this._logger?.LogWarning(
                    "Nothing answered the prompt for {Tool} and the wait ended; refusing it. "
                    + "This is NOT the user declining, whatever is reported downstream.",
                    request.ToolName);
                return ApprovalOutcome.Deny(false);
            }

            // Asked only after an allow; the surface reports yes or no, and the policy map alone
            // decides whether that yes lasts for the session.
            var mayRemember = this._policies.MayRemember(request.ToolName);
            this._logger?.LogInformation(
                "{Tool} approved{Scope}.",
                request.ToolName,
                mayRemember ? " for this session" : " once");
            return ApprovalOutcome.Allow(mayRemember);
        }
    }
}
