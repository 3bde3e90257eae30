using System;
using System.Collections.Generic;
using IF.APM.Layout;
using IF.APM.Layout.Messages;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// One grid's client-side state machine.
    /// </summary>
    /// <remarks>
    /// The session owns the holding record, the offsets it remembers, the acceptance ledger and
    /// the mode switch. The transport owns sockets; this owns what the bytes mean. The caller
    /// reads back what to send, what to count and what to display.
    /// </remarks>
    public sealed class LayoutGridSession
    {
        // The most accepted records kept for display.
        public const int MaxAcceptedRecords = 16;

        /// <summary>How far a push's <c>asOf</c> may run ahead of the last sound reply's server
        /// time, carried forward by the local elapsed time.</summary>
        public const long PushAsOfAheadOfSoundReplyMs = 60000L;

        /// <summary>States whose last acceptance is staler than this are declared unavailable.</summary>
        public const long StatesStaleAfterMs = 900000L;

        /// <summary>States whose new offerings are refused on their <c>asOf</c> for this long are
        /// declared unavailable.</summary>
        public const long AsOfRefusalAlarmMs = 120000L;

        private readonly string _clientVersion;
        private readonly ILayoutClock _clock;
        private readonly ILayoutJitter _jitter;
        private readonly LayoutClientOptions _options;
        private readonly LayoutEnvironment _environment;
        private readonly Func<string, string, bool> _newerAlgorithm;
        private readonly LayoutFlagState _flag = new LayoutFlagState();
        private readonly JumpBoundTracker _jump = new JumpBoundTracker();
        private readonly List<AcceptedLayoutRecord> _accepted = new List<AcceptedLayoutRecord>();
        private readonly ServerClockOffset _serverClock = new ServerClockOffset();
        private readonly LayoutStateBook _states;
        private readonly IMonotonicClock _mono;

        private LayoutRequestBudget _budget;
        private bool _overLaunchBound;
        private int _overBoundStreak;
        private int _inBoundStreak;
        private int _digestFailureStreak;
        private string _requestId;
        private string _requestHeldDigest;
        private long _modeSinceMonoMs;
        private long _nextSettingPollMs;
        private long _lastFreshMs;
        private bool _lastReplyCurrent;
        private bool _gridActive;
        private bool _staleEpisode;

        private long? _statesAcceptedMonoMs;
        private long? _asOfRefusingSinceMonoMs;
        private long? _lastSoundServerMs;
        private long _lastSoundMonoMs;
        private bool _replyWasSound;

        public const long BoundDwellMs = 60000L;
        public const int DigestFailuresBeforeDoubt = 2;

        /// <summary>
        /// The reply's <c>serverNow</c> is acted on only when it is within this of the local clock;
        /// beyond it the clock is one to display from, never to search an offset in.
        /// </summary>
        public const long JumpSampleAllowanceMs = 10 * 60000L;

        public LayoutGridSession(Guid grid, string clientVersion, ILayoutClock clock,
            ILayoutJitter jitter, LayoutClientOptions options = null,
            LayoutEnvironment environment = LayoutEnvironment.Production,
            Func<string, string, bool> newerAlgorithm = null)
        {
            Grid = grid;
            _clientVersion = clientVersion;
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _jitter = jitter ?? throw new ArgumentNullException(nameof(jitter));
            _options = options ?? new LayoutClientOptions();
            _environment = environment;
            _newerAlgorithm = newerAlgorithm;
            _budget = new LayoutRequestBudget(_options, _jitter);
            _states = new LayoutStateBook(grid);

            // A clock that also supplies monotonic time is used for both. Otherwise a separate
            // stopwatch keeps staleness and pacing independent of wall-clock changes.
            _mono = clock as IMonotonicClock ?? new StopwatchMonotonicClock();
            _modeSinceMonoMs = _mono.NowMs;
        }

        public Guid Grid { get; }
        public LayoutGridMode Mode { get; private set; }
        public LayoutFlag Flag => _flag.Flag;
        public LayoutRecord Held { get; private set; }
        public AcceptedLayoutRecord Displayed { get; private set; }
        public long? LastPodFactOffset { get; private set; }
        public bool IsHolding { get; private set; }
        public string ReplyRoutingKey { get; private set; }
        public LayoutRequestBudget Budget => _budget;
        public LayoutReceiveCounters Counters { get; } = new LayoutReceiveCounters();

        // --- State snapshots ---

        public LayoutStateBook States => _states;

        /// <summary>
        /// The local UTC time the held state was last accepted or renewed. The state's own
        /// generation time is the server's clock, not the local clock thresholds are read against.
        /// </summary>
        public long? StatesReceivedUtcMs { get; private set; }

        /// <summary>
        /// The state message the held snapshot was projected from. Null when no state offering
        /// has been accepted.
        /// </summary>
        public LayoutStateMessage HeldStateMessage { get; private set; }

        /// <summary>
        /// Sets the routing key replies to this session's requests are sent to.
        /// </summary>
        public void SetReplyRoutingKey(string replyRoutingKey)
        {
            // The key is checked before it is stored. Tick sends nothing until a valid key is set.
            if (!LayoutNames.IsValidReplyKey(replyRoutingKey))
            {
                throw new ArgumentException("The reply routing key must be a canonical GUID string.",
                    nameof(replyRoutingKey));
            }
            ReplyRoutingKey = replyRoutingKey;
        }

        // --- State receive path ---

        public event Action<string> StateRefused;

        /// <summary>
        /// Raised on every accepted state snapshot with the snapshot and the receipt stamp.
        /// </summary>
        public event Action<AcceptedLayoutStates> StatesAccepted;

        /// <summary>
        /// A pushed state offering. It applies only while the grid is server-owned, after it
        /// verifies, lies within the push bound and supersedes the held state.
        /// </summary>
        public LayoutStateVerdict OnStateMessage(LayoutStateMessage message) =>
            OfferStateMessage(message, false);

        private LayoutStateVerdict OfferStateMessage(LayoutStateMessage message, bool solicitedReply)
        {
            if (message is null)
            {
                return LayoutStateVerdict.Malformed;
            }
            // A state offering is seed material for a grid the server owns; none may apply while
            // the grid runs on its prior client's bytes.
            if (Mode != LayoutGridMode.ServerOwned)
            {
                Counters.IgnoredByFlag++;
                return LayoutStateVerdict.NotNewer;
            }

            try
            {
                message.Verify(Grid, VerifyNowMs());
            }
            catch (ArgumentException wire)
            {
                var refusal = LayoutRefusalReasons.ForVerify(wire);
                // A refusal on the asOf starts the alarm window while the older state is still held.
                if (refusal is not null && refusal.Contains("AsOf"))
                {
                    StartAsOfRefusals();
                }

                return RefuseState(refusal, LayoutStateVerdict.Malformed);
            }

            var held = HeldStateMessage;

            // A push is accepted only as far ahead as the last sound reply vouched; before any
            // sound reply there is nothing to vouch for it.
            if (!solicitedReply)
            {
                // With no sound reply yet, every push is refused. It does not start the alarm,
                // because no bound exists yet to be refused against.
                if (_lastSoundServerMs is null || message.AsOf > PushAsOfBoundMs())
                {
                    if (_lastSoundServerMs is not null)
                    {
                        StartAsOfRefusals();
                    }
                    Counters.StatesTooFarAhead++;
                    return LayoutStateVerdict.TooFarAhead;
                }
                // The same asOf with a different digest is two claims for one instant. The held
                // one stands and the push gains nothing.
                if (held is not null && message.AsOf == held.AsOf &&
                    !string.Equals(message.StateDigest, held.StateDigest, StringComparison.Ordinal))
                {
                    return LayoutStateVerdict.NotNewer;
                }
            }
            if (held is not null)
            {
                // A solicited reply is weighed by the reply rule, which may replace what a push
                // could only supersede.
                var supersedes = solicitedReply
                    ? message.ReplacesOnReply(held)
                    : message.Supersedes(held);
                if (!supersedes)
                {
                    return LayoutStateVerdict.NotNewer;
                }
            }

            // Translation runs after every cheap transport gate, and before anything commits.
            if (!LayoutStateMapping.TryToSnapshot(message, out var snapshot, out var refusal2))
            {
                return RefuseState(refusal2, LayoutStateVerdict.Malformed);
            }

            var verdict = _states.Offer(snapshot);
            // The book refused it for size, which is counted separately and also as a refusal.
            if (verdict == LayoutStateVerdict.OverLimit)
            {
                Counters.StatesOverLimit++;
                return RefuseState("state_over_limit", verdict);
            }

            if (verdict == LayoutStateVerdict.Accepted)
            {
                HeldStateMessage = message;
                // Staleness is measured on the monotonic clock; the observable copy is the local UTC reading.
                _statesAcceptedMonoMs = _mono.NowMs;
                StatesReceivedUtcMs = _clock.UtcNowMs;
                // An accepted state clears an alarm in progress, the same way the staleness clock resets.
                _asOfRefusingSinceMonoMs = null;
                // Acceptance clears both the staleness basis and the alarm, so the state becomes
                // available at once.
                SetStatesUnavailable(false);
                StatesAccepted?.Invoke(new AcceptedLayoutStates(snapshot, _clock.UtcNowMs));
            }

            return verdict;
        }

        // The clock a state's asOf is verified against: the server clock when corroborated,
        // otherwise the local clock bounded by the jump allowance.
        private long VerifyNowMs()
        {
            var now = _clock.UtcNowMs;
            if (_serverClock.IsCorroborated)
            {
                return ServerNowMs;
            }

            if (!_serverClock.HasOffset)
            {
                // Before any offset exists, the widest allowance ahead is granted so an asOf is
                // not refused merely for a clock never learned.
                return now + JumpSampleAllowanceMs;
            }

            // Without corroboration the server reading is clamped to within ten minutes either
            // side of the local clock. Example: local 1,000,000 with server reading 2,000,000
            // yields 1,600,000.
            return Math.Max(
                now - JumpSampleAllowanceMs,
                Math.Min(ServerNowMs, now + JumpSampleAllowanceMs));
        }

        /// <summary>
        /// Counts a refused state, remembers its reason and raises <see cref="StateRefused"/>.
        /// </summary>
        private LayoutStateVerdict RefuseState(string reason, LayoutStateVerdict verdict)
        {
            Counters.StatesRefused++;

            LastStateRefusal = reason;

            StateRefused?.Invoke(reason);
            return verdict;
        }

        /// <summary>
        /// The latest <c>asOf</c> a push may carry: the last sound reply's server time carried
        /// forward by the local elapsed time, capped at the verify clock, plus the allowance.
        /// </summary>
        private long PushAsOfBoundMs()
        {
            // Clamped at zero so a monotonic reading that went backwards cannot pull the bound
            // below the last sound server time.
            var elapsedMs = Math.Max(0L, _mono.NowMs - _lastSoundMonoMs);
            var verified = _lastSoundServerMs.Value + elapsedMs;
            // The bound never exceeds the verify clock plus the allowance, even after a long local
            // pause. Example: last sound reply at 1,000,000 ms, 30,000 ms elapsed, verify clock at
            // 1,020,000 gives min(1,030,000, 1,020,000) + 60,000 = 1,080,000.
            return Math.Min(verified, VerifyNowMs()) + PushAsOfAheadOfSoundReplyMs;
        }

        /// <summary>One refusal per alarm episode — the window measures from the FIRST.</summary>
        private void StartAsOfRefusals()
        {
            if (_asOfRefusingSinceMonoMs is null)
            {
                _asOfRefusingSinceMonoMs = _mono.NowMs;
            }
        }

        /// <summary>
        /// States go unavailable when the last accepted one is too stale or new ones have been
        /// refused on their <c>asOf</c> for too long.
        /// </summary>
        private void UpdateStatesAvailability(long nowMono)
        {
            bool stale = _statesAcceptedMonoMs is not null &&
                         nowMono - _statesAcceptedMonoMs.Value > StatesStaleAfterMs;

            // The alarm counts from the first refusal of the episode and fires at 120,000 ms.
            // Staleness fires strictly after 900,000 ms.
            bool alarm = _asOfRefusingSinceMonoMs is not null &&
                         nowMono - _asOfRefusingSinceMonoMs.Value >= AsOfRefusalAlarmMs;

            // Availability is only cleared by an accepted or renewed state, never here, so an
            // alarm does not clear on its own.
            if (stale || alarm)
            {
                SetStatesUnavailable(true);
            }
        }

        private void SetStatesUnavailable(bool unavailable)
        {
            // Equal values return early, so the event fires only on an actual change.
            if (unavailable == StatesUnavailable)
            {
                return;
            }

            StatesUnavailable = unavailable;
            StatesAvailabilityChanged?.Invoke(unavailable);
        }

        // Outcomes of a sound reply that may carry or renew the held state.
        private static bool IsAdmittedReplyOutcome(LayoutReceiveOutcome outcome) =>
            outcome is LayoutReceiveOutcome.Accepted or LayoutReceiveOutcome.Current
                or LayoutReceiveOutcome.NoActivity or LayoutReceiveOutcome.Duplicate;

        public string LastStateRefusal { get; private set; }
        public bool StatesUnavailable { get; private set; }
        public event Action<bool> StatesAvailabilityChanged;
        public ServerClockOffset ServerClock => _serverClock;
        public long ServerNowMs => _serverClock.ServerNowMs(_clock.UtcNowMs);

        /// <summary>
        /// Marks whether the grid is in use; only an active grid goes stale while holding.
        /// </summary>
        public void SetGridActive(bool active) => _gridActive = active;

        /// <summary>Applies a read setting, schedules the next poll and recomputes the mode.</summary>
        public void ApplySetting(LayoutSetting setting)
        {
            _flag.Apply(setting);
            // The next poll is scheduled from the monotonic clock, on success and on failure
            // alike.
            _nextSettingPollMs = _mono.NowMs + _options.SettingPollIntervalMs;
            RecomputeMode();
        }

        /// <summary>
        /// Settings could not be read; the next poll is scheduled.
        /// </summary>
        public void ApplySettingReadFailed()
        {
            _flag.ReadFailed();
            _nextSettingPollMs = _mono.NowMs + _options.SettingPollIntervalMs;
        }

        public bool SettingPollDue => _mono.NowMs >= _nextSettingPollMs;

        public long JumpBound => _jump.JumpBound;
        public bool WantsQueue => Mode == LayoutGridMode.ServerOwned ||
                                  (_overLaunchBound && FlagAdmitsRecords);
        public event Action<AcceptedLayoutRecord> RecordAccepted;
        public event Action<AcceptedLayoutRecord> DisplayedRecordChanged;
        public event Action<LayoutGridMode> ModeChanged;
        public event Action<bool> HoldingChanged;

        // --- Receive path ---

        /// <summary>A record push.</summary>
        public LayoutReceiveOutcome OnRecordPushed(LayoutRecordMessage message)
        {
            if (message is null)
            {
                Counters.Malformed++;
                return LayoutReceiveOutcome.Malformed;
            }

            // Flag and version are checked before the grid, so an unqualified client counts
            // nothing else.
            if (!FlagAdmitsRecords)
            {
                // A flag this client does not qualify for may not move the take.
                Counters.IgnoredByFlag++;
                return LayoutReceiveOutcome.IgnoredByFlag;
            }

            if (message.Grid != Grid)
            {
                Counters.WrongGrid++;
                return LayoutReceiveOutcome.WrongGrid;
            }

            var now = _mono.NowMs;

            switch (Verify(message, out var recordHolder))
            {
                case VerifyFailure.Malformed:
                    Counters.Malformed++;
                    return LayoutReceiveOutcome.Malformed;
                case VerifyFailure.Digest:
                    return OnDigestFailure(now);
            }

            // Any verified record ends the digest failure streak, whether it is later applied or
            // not.
            _digestFailureStreak = 0;

            if (IsOverLaunchBound(recordHolder))
            {
                Counters.OverLaunchBound++;
                return LayoutReceiveOutcome.OverLaunchBound;
            }

            // A push beyond the display bound only raises doubt when a record is held, since with
            // nothing held there is nothing to doubt.
            if (!recordHolder.IsWithinDisplayBound(ServerNowMs))
            {
                Counters.BeyondDisplayBound++;
                if (Held is not null)
                {
                    RequestDoubt(now);
                }
                return LayoutReceiveOutcome.BeyondDisplayBound;
            }

            switch (recordHolder.Judge(Held, LastPodFactOffset, _jump.JumpBound, _newerAlgorithm))
            {
                case RecordVerdict.Applied:
                    Accept(message, recordHolder, LayoutRecordSource.Push, now);
                    return LayoutReceiveOutcome.Accepted;

                case RecordVerdict.Doubt:
                    Counters.Doubts++;
                    RequestDoubt(now);
                    return LayoutReceiveOutcome.Doubt;

                case RecordVerdict.Older:
                    Counters.Stale++;
                    return LayoutReceiveOutcome.Stale;

                case RecordVerdict.SameLimit:
                    Counters.Duplicates++;
                    return LayoutReceiveOutcome.Duplicate;

                default:
                    Counters.NotForThisHolder++;
                    return LayoutReceiveOutcome.NotForThisHolder;
            }
        }

        /// <summary>A reply to one of this session's requests; a sound one may also carry or renew the held state.</summary>
        public LayoutReceiveOutcome OnReply(LayoutReplyMessage reply)
        {
            // Solicitation is read before OnReplyLayout answers the request, because answering
            // removes it from the outstanding set.
            var solicited = reply is not null && _budget.IsOutstanding(reply.RequestId);
            // Reset per reply, so only a Sound call made for this reply lets states through.
            _replyWasSound = false;
            var outcome = OnReplyLayout(reply);
            // A reply that failed the grid, flag or offset checks never touches the held state,
            // even if the request was outstanding.
            if (solicited && _replyWasSound && IsAdmittedReplyOutcome(outcome))
            {
                if (reply.States is not null)
                {
                    // The same offer path as every other state; the verdict never changes the
                    // layout reply's own outcome.
                    OfferStateMessage(reply.States, solicitedReply: true);
                }
                else if (HeldStateMessage is not null && Mode == LayoutGridMode.ServerOwned)
                {
                    // A sound reply without states renews the reception stamp of the held one.
                    _statesAcceptedMonoMs = _mono.NowMs;
                    StatesReceivedUtcMs = _clock.UtcNowMs;
                    _asOfRefusingSinceMonoMs = null;
                    SetStatesUnavailable(false);
                }
            }
            return outcome;
        }

        private LayoutReceiveOutcome OnReplyLayout(LayoutReplyMessage reply)
        {
            if (reply is null)
            {
                Counters.Malformed++;
                return LayoutReceiveOutcome.Malformed;
            }

            if (!_budget.IsOutstanding(reply.RequestId))
            {
                Counters.UnsolicitedReplies++;
                return LayoutReceiveOutcome.Unsolicited;
            }

            if (reply.Grid != Grid)
            {
                Counters.WrongGrid++;
                return LayoutReceiveOutcome.WrongGrid;
            }

            _budget.Answer(reply.RequestId);
            var now = _mono.NowMs;

            if (!FlagAdmitsRecords)
            {
                Counters.IgnoredByFlag++;
                return LayoutReceiveOutcome.IgnoredByFlag;
            }

            // A negative pod offset is not a usable fact. It is treated as doubt and never reaches
            // Sound.
            if (reply.PodFactOffset < 0)
            {
                Counters.Doubts++;
                RequestDoubt(now);
                return LayoutReceiveOutcome.Doubt;
            }

            switch (reply.Outcome)
            {
                case LayoutReplyOutcome.NoActivity:
                    Sound(reply);
                    // NoActivity resets both streaks. It is neither over nor in bound evidence.
                    _lastReplyCurrent = true;
                    _overBoundStreak = 0;
                    _inBoundStreak = 0;
                    return LayoutReceiveOutcome.NoActivity;

                case LayoutReplyOutcome.Current:
                    // A Current reply whose pod offset trails the held record by more than
                    // ReplyMargin contradicts what is held, so the reply is not trusted.
                    if (Held is not null && (Held.FactOffset - reply.PodFactOffset) > _options.ReplyMargin)
                    {
                        Counters.Doubts++;
                        RequestDoubt(now);
                        return LayoutReceiveOutcome.Doubt;
                    }

                    Sound(reply);
                    _lastReplyCurrent = true;
                    _lastFreshMs = now;
                    // The bound is counted only when this reply answers the latest request, and
                    // the held record is the one that request described. A reply to an older
                    // question must not tip the hysteresis.
                    if (Held is not null &&
                        string.Equals(reply.RequestId, _requestId, StringComparison.Ordinal) &&
                        string.Equals(_requestHeldDigest,
                            LayoutDigests.Hex(Held.RecordDigest), StringComparison.Ordinal))
                    {
                        OnSolicitedBound(IsOverLaunchBound(Held));
                    }
                    return LayoutReceiveOutcome.Current;

                case LayoutReplyOutcome.Record:
                    return OnReplyRecord(reply, now);

                default:
                    Counters.Malformed++;
                    return LayoutReceiveOutcome.Malformed;
            }
        }

        /// <summary>
        /// Drives the session one step.
        /// </summary>
        /// <returns>A request to send, or null. The transport puts it on the request exchange; nothing here waits for an answer.</returns>
        public LayoutRequestMessage Tick()
        {
            var now = _mono.NowMs;

            // A grid that wants no queue does no expiry, holding, staleness or display work at
            // all.
            if (!WantsQueue)
            {
                return null;
            }

            // Expiry runs before holding is judged, so ConsecutiveUnanswered includes requests
            // that timed out on this tick.
            _budget.Expire(now);
            UpdateHolding(now);
            UpdateStatesAvailability(now);
            UpdateDisplay(now);

            if (ReplyRoutingKey is null)
            {
                // No serves-grids assignment yet: the session is not ours to ask.
                return null;
            }

            var purpose = _budget.TryStart(now);
            if (purpose is null)
            {
                return null;
            }

            var message = new LayoutRequestMessage
            {
                RequestId = LayoutRequestMessage.NewRequestId(),
                Purpose = purpose.Value,
                ClientVersion = _clientVersion ?? string.Empty,
                ReplyToRoutingKey = ReplyRoutingKey
            };
            if (Held is not null)
            {
                message.HeldFactOffset = Held.FactOffset;
                message.HeldRecordDigest = LayoutDigests.Hex(Held.RecordDigest);
            }

            // The request id and held digest are remembered so a later Current reply can be
            // matched to this exact question.
            _budget.Started(message.RequestId, purpose.Value, now);
            _requestId = message.RequestId;
            _requestHeldDigest = message.HeldRecordDigest;
            return message;
        }

        /// <summary>
        /// Reports a send that failed before it reached the wire.
        /// </summary>
        /// <param name="requestId">The request the failed send carried; a reply already in flight under it is refused afterwards.</param>
        public void RequestFailed(string requestId) => _budget.Dropped(requestId, _mono.NowMs);

        /// <summary>The accepted record a display reading at <paramref name="c"/> sees. Does not move the take.</summary>
        public AcceptedLayoutRecord DisplayAt(long c) => LayoutDisplayRule.Select(_accepted, c);

        /// <summary>What a pause or resume freezes off <see cref="Displayed"/>.</summary>
        public LayoutTakeAnchor CurrentAnchor => LayoutTakeAnchor.Of(Displayed);

        /// <summary>What a pause freezes off the record the query clock reads at <paramref name="pausedAtC"/>.</summary>
        public LayoutTakeAnchor AnchorAt(long pausedAtC) => LayoutTakeAnchor.Of(DisplayAt(pausedAtC));

        // A flag this client does not qualify for admits no records.
        private bool FlagAdmitsRecords =>
            _flag.Flag == LayoutFlag.On && ClientVersionGate.Allows(_clientVersion, _flag.MinClientVersion);

        // --- A record inside a reply ---
        //
        // The same verification a push gets, then the reply's own judgement.

        private LayoutReceiveOutcome OnReplyRecord(LayoutReplyMessage reply, long now)
        {
            var message = reply.Record;
            if (message is null)
            {
                Counters.Malformed++;
                return LayoutReceiveOutcome.Malformed;
            }

            if (message.Grid != Grid)
            {
                Counters.WrongGrid++;
                return LayoutReceiveOutcome.WrongGrid;
            }

            switch (Verify(message, out var recordHolder))
            {
                case VerifyFailure.Malformed:
                    Counters.Malformed++;
                    return LayoutReceiveOutcome.Malformed;
                case VerifyFailure.Digest:
                    return OnDigestFailure(now);
            }

            _digestFailureStreak = 0;

            if (IsOverLaunchBound(recordHolder))
            {
                Counters.OverLaunchBound++;
                // An over-bound record still counts toward the launch-bound streak, but only when
                // it is fresh and the reply rule would have applied it.
                if (recordHolder.IsWithinDisplayBound(ReplyServerNowMs(reply)) &&
                    LayoutRecord.JudgeReply(recordHolder, Held, reply.PodFactOffset, _options.ReplyMargin)
                    == RecordVerdict.Applied)
                {
                    Sound(reply);
                    OnSolicitedBound(over: true);
                }
                return LayoutReceiveOutcome.OverLaunchBound;
            }

            // Out-of-band freshness uses the reply's own stamp where allowed, so an uncorroborated
            // clock does not refuse a current answer.
            if (!recordHolder.IsWithinDisplayBound(ReplyServerNowMs(reply)))
            {
                Counters.BeyondDisplayBound++;
                // A solicited reply's Applied or SameLimit still offers its clock sample.
                var verdict = LayoutRecord.JudgeReply(recordHolder, Held, reply.PodFactOffset, _options.ReplyMargin);
                if (verdict is RecordVerdict.Applied or RecordVerdict.SameLimit)
                {
                    OfferOutOfBandClockSample(reply);
                }

                return LayoutReceiveOutcome.BeyondDisplayBound;
            }

            switch (LayoutRecord.JudgeReply(recordHolder, Held, reply.PodFactOffset, _options.ReplyMargin))
            {
                case RecordVerdict.Applied:
                    Sound(reply);
                    // Records sorting after the applied one are discarded from the accepted set.
                    _accepted.RemoveAll(a => a.FactOffset > recordHolder.FactOffset);
                    Accept(message, recordHolder, LayoutRecordSource.Reply, now);
                    OnSolicitedBound(over: false);
                    return LayoutReceiveOutcome.Accepted;

                case RecordVerdict.SameLimit:
                    Sound(reply);
                    // A confirmation of the held limit — never a replacement record — so the hold stands.
                    Counters.Duplicates++;
                    _lastReplyCurrent = true;
                    _lastFreshMs = now;
                    OnSolicitedBound(over: false);
                    return LayoutReceiveOutcome.Duplicate;

                case RecordVerdict.Doubt:
                    // The reply covers a record this client never heard; asking for it detects a gap
                    // the same way a push does, without the wait for one to arrive.
                    Counters.Doubts++;
                    RequestDoubt(now);
                    return LayoutReceiveOutcome.Doubt;

                default:
                    Counters.NotForThisHolder++;
                    return LayoutReceiveOutcome.NotForThisHolder;
            }
        }

        private void Accept(LayoutRecordMessage message, LayoutRecord record, LayoutRecordSource source, long now)
        {
            Held = record;

            var accepted = new AcceptedLayoutRecord(message, record, source, _clock.UtcNowMs);
            _accepted.Add(accepted);
            // The cap is 16 entries. If the only candidate left is the displayed one, the list may
            // stay one over rather than evict it.
            while (_accepted.Count > MaxAcceptedRecords)
            {
                // Ascending, so the head is the oldest — except the one being displayed, which must survive to be seen.
                var evictable = _accepted.FindIndex(a => !ReferenceEquals(a, Displayed));
                // A negative index means every remaining entry is the displayed one, so the loop
                // stops.
                if (evictable < 0)
                {
                    break;
                }
                _accepted.RemoveAt(evictable);
            }

            Counters.Accepted++;
            _lastFreshMs = now;
            _lastReplyCurrent = false;

            RecordAccepted?.Invoke(accepted);
            UpdateDisplay(now);
        }

        /// <summary>The time a reply's freshness is judged against — its own stamp when the offset and the bound between them say it is worth owning.</summary>
        private long ReplyServerNowMs(LayoutReplyMessage reply)
        {
            // A stamp is used only while uncorroborated, positive, and within ten minutes of local
            // time. Otherwise the estimated server clock decides.
            if (_serverClock.IsCorroborated || reply.ServerUtcMillis <= 0 ||
                Math.Abs(reply.ServerUtcMillis - _clock.UtcNowMs) > JumpSampleAllowanceMs)
            {
                return ServerNowMs;
            }

            return reply.ServerUtcMillis;
        }

        /// <summary>
        /// An accepted out-of-bound answer's stamp is offered to the clock, subject to the same
        /// sanity bound a reply's stamp is.
        /// </summary>
        private void OfferOutOfBandClockSample(LayoutReplyMessage reply)
        {
            if (_serverClock.IsCorroborated || reply.ServerUtcMillis <= 0 ||
                Math.Abs(reply.ServerUtcMillis - _clock.UtcNowMs) >
                JumpSampleAllowanceMs)
            {
                return;
            }

            _serverClock.Observe(reply.ServerUtcMillis, _clock.UtcNowMs);
        }

        // --- Evidence from an answered request ---

        private void Sound(LayoutReplyMessage reply)
        {
            // The product of an answered request; a sound reply may carry or renew the held state.
            _replyWasSound = true;

            LastPodFactOffset = reply.PodFactOffset;

            // The jump bound learns only against a clock that was corroborated before this sample.
            var serverNowBefore = ServerNowMs;
            var corroboratedBefore = _serverClock.IsCorroborated;
            _serverClock.Observe(reply.ServerUtcMillis, _clock.UtcNowMs);
            if (reply.ServerUtcMillis > 0)
            {
                // Capped at the verify clock, so a reply stamped ahead of the corroborated clock
                // cannot widen the push bound by itself.
                _lastSoundServerMs = Math.Min(reply.ServerUtcMillis, VerifyNowMs());
                _lastSoundMonoMs = _mono.NowMs;
            }
            // A first sample that corroborates the clock teaches the jump bound nothing. Only a
            // sample arriving after corroboration counts.
            if (corroboratedBefore)
            {
                _jump.Observe(reply.ServerUtcMillis, reply.PodFactOffset, serverNowBefore,
                    JumpSampleAllowanceMs);
            }
        }

        private LayoutReceiveOutcome OnDigestFailure(long now)
        {
            Counters.DigestFailures++;
            _digestFailureStreak++;

            // A record this client cannot verify is never applied, but repeated failures are no
            // longer an error to discard: they are reason to doubt the held record.
            if (_digestFailureStreak >= DigestFailuresBeforeDoubt)
            {
                RequestDoubt(now);
            }

            return LayoutReceiveOutcome.DigestFailure;
        }

        // --- Evidence from the server about itself ---

        /// <summary>
        /// The launch-bound rule, weighed on solicited answers rather than on one reply, and only
        /// once the current mode has dwelt long enough. Push evidence does not count here.
        /// </summary>
        private void OnSolicitedBound(bool over)
        {
            if (over)
            {
                _overBoundStreak++;
                _inBoundStreak = 0;
            }
            else
            {
                _inBoundStreak++;
                _overBoundStreak = 0;
            }

            // Streaks keep counting during the dwell, so a flip can happen on the first answer
            // after BoundDwellMs if the streak is already long enough.
            if (_mono.NowMs - _modeSinceMonoMs < BoundDwellMs)
            {
                return;
            }

            // Hysteresis requires LaunchBoundHysteresis consecutive answers on one side before
            // flipping either way.
            if (!_overLaunchBound && _overBoundStreak >= _options.LaunchBoundHysteresis)
            {
                _overLaunchBound = true;
                RecomputeMode(true);
            }
            else if (_overLaunchBound && _inBoundStreak >= _options.LaunchBoundHysteresis)
            {
                _overLaunchBound = false;
                RecomputeMode(true);
            }
        }

        // --- Gap detection without a poll ---

        private void RequestDoubt(long now)
        {
            // Doubts are never queued for a grid that wants no queue.
            if (!WantsQueue)
            {
                // A grid nobody hears about owes the network nothing.
                return;
            }

            // Jittered, so a burst of evidence collapses to one outstanding doubt and one request.
            _budget.Request(LayoutRequestPurpose.Doubt, now,
                (long)(_jitter.NextUnit() * _options.DoubtJitterMs));
        }

        // --- The launch-bound measurement ---

        public bool IsOverLaunchBound(LayoutRecord record) =>
            record is not null && record.Topology.Nodes.Count > _options.LaunchBoundNodes;

        private void RecomputeMode(bool boundFlip = false)
        {
            var next = _flag.Resolve(_clientVersion, _overLaunchBound);
            if (next == Mode)
            {
                return;
            }

            var previous = Mode;
            Mode = next;
            _modeSinceMonoMs = _mono.NowMs;

            // Leaving server ownership discards everything learned under it. A bound flip keeps
            // the budget and streaks so the hysteresis does not restart.
            if (previous == LayoutGridMode.ServerOwned)
            {
                // The grid no longer names one take per grid, so nothing it accepted is a take any more.
                ResetServerState(keepBudget: boundFlip);
            }

            // A fresh entry into server ownership asks for one immediate reconcile (delay 0). A
            // bound flip relies on the requests already scheduled.
            if (next == LayoutGridMode.ServerOwned && !boundFlip)
            {
                // No doubt is needed: there is no current record to doubt. Over-bound flips skip this.
                _budget.Request(LayoutRequestPurpose.Reconcile, _mono.NowMs, 0);
            }

            ModeChanged?.Invoke(next);
        }

        // What is gone is what an offset it sent reads as: the log it described went with the take.
        private void ResetServerState(bool keepBudget = false)
        {
            Held = null;
            LastPodFactOffset = null;
            _accepted.Clear();
            _jump.Clear();

            // Seed material dies with the grid it was learned against.
            _states.Clear();
            HeldStateMessage = null;
            _statesAcceptedMonoMs = null;
            StatesReceivedUtcMs = null;
            _asOfRefusingSinceMonoMs = null;
            // Clearing this stops pushes until a new sound reply arrives, since the push bound
            // needs it.
            _lastSoundServerMs = null;
            SetStatesUnavailable(false);

            // The offset is cleared with the take, so the next clock sample starts uncorroborated.
            _serverClock.Clear();
            _digestFailureStreak = 0;

            // A launch-bound flip keeps the budget and the bound streaks.
            if (!keepBudget)
            {
                _overBoundStreak = 0;
                _inBoundStreak = 0;
                _budget = new LayoutRequestBudget(_options, _jitter);
            }

            _lastReplyCurrent = false;
            _staleEpisode = false;

            if (IsHolding)
            {
                IsHolding = false;
                HoldingChanged?.Invoke(false);
            }
            if (Displayed is not null)
            {
                Displayed = null;
                DisplayedRecordChanged?.Invoke(null);
            }
        }

        // An unchanged hashes reply is a current question and an overslept tick is not proof of network loss, so either one landing before the allowance re-qualifies.

        private void UpdateHolding(long now)
        {
            // One catch-up reconcile per failure episode, or a stale session asks at full tick rate for as long as the failure lasts — the very pressure expiry exists to stop.
            var hold = _gridActive && Held is not null && !_lastReplyCurrent &&
                       now - _lastFreshMs > _options.StalenessBoundMs &&
                       now > _budget.NextReconcileMs + _options.StalenessBoundMs;
            // Only the transition into a stale episode brings the reconcile forward, once per
            // episode.
            if (hold && !_staleEpisode)
            {
                _budget.BringReconcileForward(now);
            }
            _staleEpisode = hold;

            // Holding is also declared after HoldingAfterUnanswered unanswered requests in a row,
            // even on an inactive grid.
            var holding = hold || _budget.ConsecutiveUnanswered >= _options.HoldingAfterUnanswered;
            if (holding != IsHolding)
            {
                IsHolding = holding;
                HoldingChanged?.Invoke(holding);
            }
        }

        // Recomputed every tick rather than on each arrival, because which record reads best is a function of the clock — a later-sorting window may already be open while an earlier one is
        // still waiting for its moment.

        private void UpdateDisplay(long now)
        {
            // Selection reads the estimated server clock, so the display can change on a tick with
            // no new arrival.
            var chosen = LayoutDisplayRule.Select(_accepted, ServerNowMs);
            if (ReferenceEquals(chosen, Displayed))
            {
                return;
            }

            Displayed = chosen;
            if (chosen is not null)
            {
                // Entries sorting before the chosen one can never be chosen again, so they are
                // pruned. The chosen entry itself is excluded.
                _accepted.RemoveAll(a => !ReferenceEquals(a, chosen) && LayoutDisplayRule.Compare(a, chosen) < 0);
            }
            DisplayedRecordChanged?.Invoke(chosen);
        }

        private VerifyFailure Verify(LayoutRecordMessage message, out LayoutRecord record)
        {
            record = null;
            try
            {
                record = message.ToRecord(_environment);
                return VerifyFailure.None;
            }
            catch (ArgumentException ex) when (IsDigestParameter(ex.ParamName))
            {
                return VerifyFailure.Digest;
            }
            catch (ArgumentException)
            {
                return VerifyFailure.Malformed;
            }
            catch (FormatException)
            {
                return VerifyFailure.Malformed;
            }
            catch (OverflowException)
            {
                return VerifyFailure.Malformed;
            }
        }

        private static bool IsDigestParameter(string parameterName) =>
            parameterName == "topologyDigest" ||
            parameterName == "positionsDigest" ||
            parameterName == "recordDigest";

        private enum VerifyFailure
        {
            None,
            Malformed,
            Digest
        }
    }
}
