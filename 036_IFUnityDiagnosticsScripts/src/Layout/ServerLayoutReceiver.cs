/*
 * Keeps a grid session and its layout queue in step with the selected grid, driven by repeated
 * calls to Pump after Start. Each pump replaces the session when the grid changes and advances the
 * setting read. It then either closes the queue (the session does not want it, or there is no bus
 * connection) or moves an open attempt forward under backoff. Only once the queue is open does it
 * return failed request ids, drain routed deliveries into the session and send what the session's
 * tick yields. One cancellation source covers the setting read, the open and the sends, and
 * closing an open or opening queue cancels and replaces it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using UnityEngine;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Drives the server-owned layout of the selected grid: one <see cref="LayoutGridSession"/> per grid, its
    /// setting read through the general API, and - while the session wants it - the layout queue on the
    /// receiver's bus connection (record and state keys, the session's reply key, requests out).
    /// Deliveries are decoded on the bus thread; everything else happens in <see cref="Pump"/>, on the main thread.
    /// </summary>
    public sealed class ServerLayoutReceiver : IDisposable
    {
        /// <summary>
        /// With TypeNameHandling.None, type names inside a delivery's JSON never choose which .NET
        /// type is built; these settings go to the router with every message.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

        private readonly DiagnosticsReceiverControl _receiver;
        private readonly Func<Guid> _grid;
        private readonly ILogger _logger;
        /// <summary>
        /// Asked before each open attempt and told of each outcome, with times from _mono rather
        /// than the wall clock.
        /// </summary>
        private readonly QueueRetryBackoff _backoff = new QueueRetryBackoff();
        private readonly StopwatchMonotonicClock _mono = new StopwatchMonotonicClock();
        /// <summary>
        /// Ids of sends that faulted or were cancelled; a thread-pool continuation fills it and
        /// Pump empties it on the main thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _failedRequests = new ConcurrentQueue<string>();
        /// <summary>
        /// Tokens taken from this source before CloseQueue replaces it stay cancelled, which stops
        /// the reads, opens and sends started under them.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private LayoutDeliveryRouter _router;
        private ILayoutSettingSource _settings;
        private Task<LayoutSetting> _settingRead;
        private LayoutQueueReceiver _queue;
        private LayoutRequestClient _requests;
        /// <summary>
        /// Non-null from the start of an open attempt until Pump settles it, whether it succeeded
        /// or failed.
        /// </summary>
        private Task _opening;
        /// <summary>
        /// Starts Idle, so the first SetQueueState(Idle) raises no event.
        /// </summary>
        private LayoutQueueState _queueState = LayoutQueueState.Idle;
        private bool _started;

        public ServerLayoutReceiver(DiagnosticsReceiverControl receiver, Func<Guid> grid, ILogger logger)
        {
            _receiver = receiver;
            // Only the grid source is required; the receiver and logger may be null and are
            // null-checked where used.
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _logger = logger;
        }

        public LayoutGridSession Session { get; private set; }

        public event Action<Guid> SessionStarted;
        public event Action<LayoutGridMode> ModeChanged;
        public event Action<LayoutQueueState> QueueStateChanged;
        public event Action<bool> HoldingChanged;
        public event Action<AcceptedLayoutRecord> DisplayedRecordChanged;
        public event Action<AcceptedLayoutStates> StatesAccepted;
        public event Action<bool> StatesAvailabilityChanged;

        /// <summary>
        /// Pump does nothing until this is called, and Dispose turns it off again.
        /// </summary>
        public void Start() => _started = true;

        public void Pump()
        {
            if (!_started) return;
            var grid = _grid();
            // Guid.Empty means no grid is selected; the current session is kept and nothing else
            // runs.
            if (grid == Guid.Empty) return;
            if (Session == null || Session.Grid != grid) NewSession(grid);

            PollSetting(grid);

            // Without a wanting session and a live connection, any queue is torn down and the
            // state reported Idle on every such pump.
            if (!Session.WantsQueue || _receiver == null || _receiver.Connection == null)
            {
                CloseQueue(LayoutQueueState.Idle);
                return;
            }
            // The open sets _queue on the bus thread, so a finished open is settled here (state Open) even when it already has.
            if (_queue == null || _opening != null)
            {
                // A new attempt starts only when none is in flight and the backoff allows it.
                if (_opening == null && _backoff.CanAttempt(_mono.NowMs)) _opening = OpenQueueAsync(grid, _cts.Token);
                // While the open is pending, nothing is drained, ticked or sent.
                if (_opening == null || !_opening.IsCompleted) return;
                // A cancelled open also counts as failed: it is not faulted, but _queue is never
                // set because that is the open's last step, and the logged exception is then null.
                var failed = _opening.IsFaulted || _queue == null;
                if (failed)
                {
                    _logger?.LogWarning(_opening.Exception?.GetBaseException(), "[Layout] layout queue could not be opened");
                    _backoff.Failed(_mono.NowMs);
                    _opening = null;
                    SetQueueState(LayoutQueueState.Faulted);
                    return;
                }
                _opening = null;
                _backoff.Succeeded();
                SetQueueState(LayoutQueueState.Open);
            }

            while (_failedRequests.TryDequeue(out var requestId)) Session.RequestFailed(requestId);
            _router.Drain();
            // Null when the session has nothing to send on this pump.
            var request = Session.Tick();
            if (request != null)
            {
                var id = request.RequestId;
                // The continuation runs only when the send does not complete normally, on the
                // thread pool, and it is not tied to the send's token. The id is queued for the
                // next pump.
                _requests.SendAsync(request, _cts.Token).ContinueWith(t => _failedRequests.Enqueue(id),
                    CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
            }
        }

        private void NewSession(Guid grid)
        {
            // The old queue routes into the old session's router, so it is closed before both are
            // replaced.
            CloseQueue(LayoutQueueState.Idle);
            Session = new LayoutGridSession(grid, Application.version, new SystemLayoutClock(), new SystemLayoutJitter());
            // Session events are forwarded, so listeners on this receiver need not resubscribe
            // when the grid changes.
            Session.ModeChanged += mode => ModeChanged?.Invoke(mode);
            Session.HoldingChanged += holding => HoldingChanged?.Invoke(holding);
            Session.DisplayedRecordChanged += record => DisplayedRecordChanged?.Invoke(record);
            Session.StatesAccepted += states => StatesAccepted?.Invoke(states);
            Session.StatesAvailabilityChanged += available => StatesAvailabilityChanged?.Invoke(available);
            _router = new LayoutDeliveryRouter(Session, _logger);
            _settings = new GridLayoutSettingSource(new AppHttpGridLayoutSourceReader(() => _receiver?.CreateGeneralClient()), _logger);
            // A read still running for the previous grid is forgotten, and its result is never
            // applied.
            _settingRead = null;
            SessionStarted?.Invoke(grid);
        }

        private void PollSetting(Guid grid)
        {
            // At most one read is in flight; a new one starts only when the session says a poll is
            // due.
            if (_settingRead == null)
            {
                if (Session.SettingPollDue) _settingRead = _settings.ReadAsync(grid, _cts.Token);
                return;
            }
            if (!_settingRead.IsCompleted) return;
            if (_settingRead.Status == TaskStatus.RanToCompletion && _settingRead.Result != null) Session.ApplySetting(_settingRead.Result);
            else Session.ApplySettingReadFailed();
            _settingRead = null;
        }

        private async Task OpenQueueAsync(Guid grid, CancellationToken cancellationToken)
        {
            var connection = _receiver.Connection;
            var exchange = _receiver.TraceReceiver?.ExchangeName ?? throw new InvalidOperationException("The receiver has no exchange yet.");
            // Captured so deliveries keep going to the router of the session this open started
            // for.
            var router = _router;
            var queue = new LayoutQueueReceiver(_logger, connection, exchange, grid);
            try
            {
                // The handler is attached before StartAsync, and messages are decoded on the bus
                // thread.
                queue.MessageReceived += (_, context) => router.Route(context.RoutingKey, context.Message, Json);
                await queue.StartAsync(cancellationToken).ConfigureAwait(false);
                foreach (var key in LayoutInbound.GridKeys(grid)) await queue.BindAsync(key, cancellationToken).ConfigureAwait(false);
                // The reply key is bound through the announcing binder, which also takes the
                // router, after the grid's record and state keys.
                var replyKey = await new ClientReplyKeyProvider(new LayoutDeliveryRouter.AnnouncingBinder(queue, router))
                    .AcquireAsync(cancellationToken).ConfigureAwait(false);
                Session.SetReplyRoutingKey(replyKey);
                _requests = new LayoutRequestClient(_logger, connection, exchange, grid);
                // Assigned last, so Pump sees success only after every step has completed.
                _queue = queue;
            }
            catch
            {
                // The half-built queue is disposed and the exception rethrown, so the task faults
                // and Pump applies backoff.
                queue.Dispose();
                throw;
            }
        }

        private void CloseQueue(LayoutQueueState state)
        {
            // The token source is cancelled and replaced only when something is open or opening,
            // while the state is set either way.
            if (_queue != null || _opening != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = new CancellationTokenSource();
                _queue?.Dispose();
                _requests?.Dispose();
                _queue = null;
                _requests = null;
                _opening = null;
            }
            SetQueueState(state);
        }

        private void SetQueueState(LayoutQueueState state)
        {
            // Events fire only on a real change, so Idle reported on many pumps raises
            // QueueStateChanged once.
            if (_queueState == state) return;
            _queueState = state;
            QueueStateChanged?.Invoke(state);
        }

        public void Dispose()
        {
            _started = false;
            CloseQueue(LayoutQueueState.Idle);
            // This reaches a setting read started while no queue was open, whose token CloseQueue
            // did not cancel.
            _cts.Cancel();
        }
    }
}
