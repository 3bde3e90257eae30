namespace IF.Unity.Diagnostics.Scripts.Layout;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Layout.Messages;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
///     Routes inbound deliveries on the layout queue to the session, classified by routing key (Spec 46.6 §3 –
///     records push, reply, state push), and DRAINS them on the engine main thread. It is the bridge between
///     the AMQP reader (which decodes on a background thread) and the apply path (which touches Unity, the
///     event bus and the on-disk configurations, so it must run on the main thread).
/// </summary>
/// <remarks>
///     Three bounded <see cref="BoundedInbox{T}"/> lanes carry the three message kinds.
///     Splitting them stops one kind from starving another: a burst of pushes can never strand a reply,
///     because a reply has its own lane.
///     The drain TAKES from the lanes (it does not peek) and runs the action under a <c>catch</c>: a thrown
///     action is counted and carried on, because a single bad message must not stop what remains queued.
/// </remarks>
public sealed class LayoutDeliveryRouter
{
    private readonly LayoutGridSession _session;
    private readonly ILogger? _logger;

    /// <summary>
    /// Records get the deepest lane: eight pushes may wait before the oldest is dropped, against
    /// two replies and four states.
    /// </summary>
    private readonly BoundedInbox<Action> _records = new(8);
    private readonly BoundedInbox<Action> _replies = new(2); // one in flight per grid; a little slack for a retry
    private readonly BoundedInbox<Action> _states = new(4);
    private readonly List<Action> _drain = new();

    // The per-session reply routing key, announced by the binder once the queue is bound (the key is
    // generated per session). Volatile: written by the connect task, read here.
    private string? _replyKey;
    private long _replyDecodeFailures;
    private long _recordDecodeFailures;
    private long _bodiesRefused;
    private long _actionFailures;
    private long _stateDecodeFailures;
    private long _junkRecords;

    public LayoutDeliveryRouter(LayoutGridSession session, ILogger? logger)
    {
        this._session = session ?? throw new ArgumentNullException(nameof(session));
        this._logger = logger;
    }

    public LayoutGridSession Session => this._session;

    /// <summary>The per-session reply routing key, or null until the queue is bound.</summary>
    public string? ReplyKey => Volatile.Read(ref this._replyKey);

    /// <summary>Deliveries lost to the bounded backlog, across all three lanes.</summary>
    public long DroppedDeliveries => this._records.Dropped + this._replies.Dropped + this._states.Dropped;

    public long DroppedStates => this._states.Dropped;

    /// <summary>Replies that did not decode into a LayoutReplyMessage.</summary>
    public long ReplyDecodeFailures => Interlocked.Read(ref this._replyDecodeFailures);

    /// <summary>Record pushes that did not decode.</summary>
    public long RecordDecodeFailures => Interlocked.Read(ref this._recordDecodeFailures);

    /// <summary>Layout deliveries refused by the pre-decode body budget (null or oversized body).</summary>
    public long BodiesRefused => Interlocked.Read(ref this._bodiesRefused);

    /// <summary>Record pushes that named a grid other than this session's.</summary>
    public long JunkRecords => Interlocked.Read(ref this._junkRecords);

    /// <summary>Actions that threw while being drained (counted and carried on).</summary>
    public long ActionFailures => Interlocked.Read(ref this._actionFailures);

    /// <summary>State pushes that did not decode into a LayoutStateMessage (refused, not queued).</summary>
    public long StateDecodeFailures => Interlocked.Read(ref this._stateDecodeFailures);

    /// <summary>Not yet drained, across the lanes.</summary>
    public int Pending => this._records.Count + this._replies.Count + this._states.Count;

    /// <summary>Not yet drained, in the state lane (the reporter's backlog signal).</summary>
    public int PendingStates => this._states.Count;

    /// <summary>The binder publishes the per-session reply key once the queue is bound.</summary>
    public void AnnounceReplyKey(string replyKey)
    {
        Volatile.Write(ref this._replyKey, replyKey);
    }

    /// <summary>
    ///     Decode and route one delivery. Decoding happens here (the classification needs the routing key and
    ///     the body); only the application happens later, on the main thread.
    /// </summary>
    public void Route(string routingKey, JObject? body, JsonSerializerSettings settings)
    {
        // A null reply key (before the binder announces it) is passed through as is, so until the
        // queue is bound no delivery can be matched against the session's reply key.
        switch (LayoutInbound.Classify(routingKey, this.ReplyKey))
        {
            case LayoutInboundKind.Record:
                if (!this.Admit(body, "record"))
                {
                    break;
                }

                // Decoding runs on the calling thread; only the closure that applies the result is
                // queued, so a body that fails to decode never occupies a lane slot.
                if (!LayoutInbound.TryDecode<LayoutRecordMessage>(body, settings, out var record))
                {
                    this.NoteDecodeFailure(ref this._recordDecodeFailures, "A record push did not decode", null);
                }
                else if (record.Grid != this._session.Grid)
                {
                    // A push naming another grid on this session's queue is stale or junk: refuse it here,
                    // before it reaches the fold (the queue is per-session, so this should never fire).
                    Interlocked.Increment(ref this._junkRecords);
                }
                else if (this._records.Enqueue(() => this._session.OnRecordPushed(record)))
                {
                    // Dropped is read after the enqueue that evicted, so the first eviction logs
                    // with a count of 1.
                    this.NoteDrop(this._records.Dropped, "Layout inbox full: dropped the oldest record push");
                }

                break;

            case LayoutInboundKind.Reply:
                if (!this.Admit(body, "reply"))
                {
                    break;
                }

                if (!LayoutInbound.TryDecode<LayoutReplyMessage>(body, settings, out var reply))
                {
                    this.NoteDecodeFailure(ref this._replyDecodeFailures, "A reply on this session's reply key did not decode", null);
                }
                else if (this._replies.Enqueue(() => this._session.OnReply(reply)))
                {
                    this.NoteDrop(this._replies.Dropped, "Reply lane full: dropped the oldest reply");
                }

                break;

            case LayoutInboundKind.State:
                if (!this.Admit(body, "state"))
                {
                    break;
                }

                if (!LayoutInbound.TryDecode<LayoutStateMessage>(body, settings, out var state))
                {
                    // A dedicated counter, NOT the record one: counting a bad state push with record
                    // failures would misread as a record gap.
                    this.NoteDecodeFailure(ref this._stateDecodeFailures, "A state push was refused", "state_json");
                }
                else if (this._states.Enqueue(() => this._session.OnStateMessage(state)))
                {
                    this.NoteDrop(this._states.Dropped, "State lane full: dropped the oldest state push");
                }

                break;

            default:
                this._logger?.LogDebug(
                    "[Layout] Layout queue ignored a delivery on {RoutingKey}", RichTextSafe.LogValue(routingKey, 128));
                break;
        }
    }

    /// <summary>
    ///     Drain on the engine main thread across the lanes, two takes per tick by default, replies
    ///     first. Every handler mutates the graph, migrates configurations on disk or touches the event bus,
    ///     so none of this runs on the AMQP reader thread.
    /// </summary>
    /// <remarks>
    ///     Order of takes within one call: replies, then at most one state, then records, then the
    ///     remaining budget from the state lane.
    ///     Because this only takes work that is already queued, it is safe to call from lifecycle paths.
    /// </remarks>
    public int Drain(int max = 2)
    {
        // TAKE the work off the lanes first, then run it (an enqueue from a drain action must not be
        // swallowed by a clear after the run). The list is reused, so this is allocation-free once warm.
        this._drain.Clear();
        var taken = this._replies.Take(max, this._drain);
        // Math.Min(1, max - taken) caps states at one here; when replies used the whole budget
        // this is zero (or negative if max was below the reply count taken), so records still get
        // the next slot ahead of any further states.
        taken += this._states.Take(Math.Min(1, max - taken), this._drain);
        taken += this._records.Take(max - taken, this._drain);
        // Whatever budget records leave unused goes back to states. With max 2, one reply queued,
        // one state and records waiting: takes are one reply, one state, no records.
        taken += this._states.Take(max - taken, this._drain);

        // Actions run only after all takes, so an action that enqueues onto a lane adds work for a
        // later drain instead of being taken in this one.
        foreach (var action in this._drain)
        {
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than counted, so any actions taken but not yet
                // run in this drain are abandoned with it.
                throw;
            }
            catch (Exception ex)
            {
                // A bad message must not stop the ones behind it on its lane, and must not stop the others.
                var failures = Interlocked.Increment(ref this._actionFailures);
                this._logger?.LogWarning(
                    "[Layout] A layout delivery failed on the main thread ({Type}); skipped (count {Count}).",
                    ex.GetType().Name,
                    failures);
            }
        }

        // Clearing after the run releases the closures, and with them the decoded messages, so the
        // reused list does not keep them alive until the next tick.
        this._drain.Clear(); // drop the references
        return taken;
    }

    /// <summary>
    ///     The pre-decode refusal (null, over-budget or malformed body). Counted once and logged
    ///     once-then-periodically, like the other decode failures, so a hostile or broken packet cannot
    ///     spam the log. Returns whether the body may be decoded.
    /// </summary>
    private bool Admit(JObject? body, string what)
    {
        if (body is null)
        {
            // Counted apart from RecordDecodeFailures: a record-push counter that moves under replies is a
            // lie, and it is what every later layer will key on.
            Interlocked.Increment(ref this._bodiesRefused);
            // A null body is counted but never logged, unlike an over-budget one.
            return false;
        }

        // Bodies are checked against a size and shape budget before any typed decode; any result
        // other than Ok refuses the delivery and shares the BodiesRefused counter with the null
        // case.
        var check = LayoutInbound.CheckBody(body, 4194304, 2000, 256);
        if (check == LayoutBodyCheck.Ok)
        {
            return true;
        }

        var count = Interlocked.Increment(ref this._bodiesRefused);
        // Logs at counts 1, 100, 200 and so on: a run of 250 refusals writes three warnings.
        if (count == 1L || count % 100L == 0L)
        {
            this._logger?.LogWarning(
                "[Layout] A layout {What} was refused before decode: {Check} (count {Count}).", what, check, count);
        }

        return false;
    }

    // Keep new-drop visible on a quiet session without flooding (every 100th is plenty).
    private void NoteDrop(long dropped, string message)
    {
        // Keyed on the lane's total drop count, so after a quiet spell the next drop logs only if
        // it lands on 1 or a multiple of 100.
        if (dropped == 1L || dropped % 100L == 0L)
        {
            this._logger?.LogWarning(
                "[Layout] " + message + " (dropped {Count}).", dropped);
        }
    }

    // A corrupt delivery is dropped; the grid waits or falls back to the last applied configuration. Log it
    // once, then every 100th, so a hostile or broken broker cannot spam the log. The delivery TYPE is recorded
    // (it is a lead when a live probe sees something unexpected); it is only ever a short type name.
    private void NoteDecodeFailure(ref long counter, string message, string? suffix)
    {
        var count = Interlocked.Increment(ref counter);
        if (count == 1L || count % 100L == 0L)
        {
            if (suffix is null)
            {
                this._logger?.LogWarning(
                    "[Layout] " + message + " ({Type}); dropped (count {Count}).",
                    LayoutInbound.LastDecodeFailureType ?? "null",
                    count);
            }
            else
            {
                this._logger?.LogWarning(
                    "[Layout] " + message + " ({Reason}, {Type}; count {Count}).",
                    suffix,
                    LayoutInbound.LastDecodeFailureType ?? "null",
                    count);
            }
        }
    }

    // ───────────────────────── binder ─────────────────────────

    /// <summary>
    ///     Wraps the session's real binder so the per-session reply key is published to the router the moment
    ///     the queue is bound, without the session knowing anything about routing (display knows no plumbing).
    /// </summary>
    public sealed class AnnouncingBinder : ILayoutQueueBinder
    {
        private readonly ILayoutQueueBinder _inner;
        private readonly LayoutDeliveryRouter _router;

        public AnnouncingBinder(ILayoutQueueBinder inner, LayoutDeliveryRouter router)
        {
            this._inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this._router = router ?? throw new ArgumentNullException(nameof(router));
        }

        public Task BindAsync(string routingKey, CancellationToken cancellationToken)
        {
            // The key is announced before the inner bind starts, so deliveries carrying it can be
            // classified as replies even if the bind later fails or is cancelled.
            this._router.AnnounceReplyKey(routingKey);
            return this._inner.BindAsync(routingKey, cancellationToken);
        }
    }
}
