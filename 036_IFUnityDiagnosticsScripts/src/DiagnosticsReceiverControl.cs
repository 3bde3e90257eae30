/*
 * Receives trace and log diagnostics from a message bus through a token-authenticated proxy tunnel
 * and republishes them as observable streams and bounded recent buffers. OnEnable reads the
 * resource affinity, instance configuration and preferences. A loaded instance configuration calls
 * Connect, which starts the Connector coroutine. Connector runs ConnectAsync under a shared retry
 * pipeline and a 180-second timeout, and raises the connecting, connected and failed events.
 * ConnectAsync builds connection information whose socket factory gets a short-lived scoped token
 * before opening each tunnel, then creates and starts two grid-bound receivers. Receiver callbacks
 * write to concurrent queues and a volatile flag, which Update turns into a debounced event;
 * affinity changes, OnDisable and reconnects all tear down through Disconnect.
 */
using System.Collections;
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.Bus.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.Encryption;
using RabbitMQ.Client;
using Polly;
using Polly.Retry;
using IF.Api.Http.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.APM.Analytics.Messages;
using IF.APM.App.Http.Api.Client;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using UnityEngine;
using UnityEngine.Events;
// Explicit: Unity.Threading.Tasks.Scripts (IF.Unity.Threading.Tasks asmdef) defines its own
// `Task` class which would otherwise shadow System.Threading.Tasks.Task
using System.Threading.Tasks;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace IF.Unity.Diagnostics.Scripts
{
    public class DiagnosticsReceiverControl : StrictMonoBehaviour, IDiagnosticsReceiverControl, IUpdateBehaviour
    {
        /// <summary>
        /// Every sanitized span and log is pushed through these subjects. The simulator is handed
        /// the same two subjects, so subscribers get simulated and bus data on one stream.
        /// </summary>
        private readonly Subject<Span> _spanReceived = new Subject<Span>();
        private readonly Subject<Log> _logReceived = new Subject<Log>();

        /// <summary>
        /// Read on every enqueue by both receiver callbacks, so changing it at runtime resizes a
        /// buffer when the next item of that kind arrives.
        /// </summary>
        [Tooltip("Max items retained in the recent log / error span buffers.")]
        [Range(1, 1000)]
        public int RecentBufferCapacity = 200;

        /// <summary>
        /// Holds the last X logs received from the bus. Useful for a diagnostic dialog or initial dump.
        /// </summary>
        private readonly ConcurrentQueue<Log> _recentLogs = new ConcurrentQueue<Log>();
        /// <summary>
        /// Holds only spans for which HasError returned true. It is trimmed oldest-first to
        /// RecentBufferCapacity right after each enqueue.
        /// </summary>
        private readonly ConcurrentQueue<Span> _recentErrorSpans = new ConcurrentQueue<Span>();

        /// <summary>
        /// Tracks how replayed spans arrive against the requested replay window.
        /// </summary>
        public ReplayArrivalMonitor ReplayArrivals { get; } = new ReplayArrivalMonitor();

        /// <summary>
        /// Set by CreateReceivers and cleared by Disconnect or by the failure path in ConnectAsync.
        /// </summary>
        private IDiagnosticReceiver<ExportTraceServiceRequest> _traceReceiver;
        private IDiagnosticReceiver<ExportLogsServiceRequest> _logReceiver;
        /// <summary>
        /// Static, so one pipeline serves every instance. It allows up to three retries after the
        /// first attempt, four attempts in all, with exponential delays starting at two seconds,
        /// and it treats every exception type as retryable.
        /// </summary>
        private static readonly ResiliencePipeline _connectRetryPipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                BackoffType = DelayBackoffType.Exponential,
                Delay = TimeSpan.FromSeconds(2),
                ShouldHandle = new PredicateBuilder().Handle<Exception>()
            })
            .Build();

        /// <summary>
        /// Raised from the Connector coroutine and from Disconnect. OnConnectFailed carries a
        /// readable reason string.
        /// </summary>
        public ReceiverConnectingEvent OnConnecting = new ReceiverConnectingEvent();
        public ReceiverConnectEvent OnConnected = new ReceiverConnectEvent();
        public ReceiverConnectFailedEvent OnConnectFailed = new ReceiverConnectFailedEvent();
        public ReceiverDisconnectEvent OnDisconnected = new ReceiverDisconnectEvent();

        /// <summary>
        /// Invoked only from Update, never directly from the receiver callbacks.
        /// </summary>
        [Header("Diagnostics Touch")]
        [Tooltip("Fired (debounced) when any diagnostics message is received.")]
        public UnityEvent OnDiagnosticsReceived = new UnityEvent();

        [Tooltip("Minimum seconds between OnDiagnosticsReceived invocations.")]
        public float DebounceSeconds = 0.5f;

        /// <summary>
        /// Volatile because the receiver callbacks set it and Update clears it. Any number of
        /// messages between two checks collapse into a single event.
        /// </summary>
        private volatile bool _messageDirty;
        /// <summary>
        /// Time.time of the last OnDiagnosticsReceived. It starts at zero, so the first event can
        /// fire once Time.time reaches DebounceSeconds.
        /// </summary>
        private float _lastTouchTime;
        /// <summary>
        /// Set for the whole life of a Connector run. A second Connector started meanwhile exits at
        /// once and raises no event.
        /// </summary>
        private bool _connecting;

        // Injected dependencies
        private ILogger _logger;
        /// <summary>
        /// Resolved as single instances in OnEnable. The receiver code reaches these fields later
        /// through closures.
        /// </summary>
        private PreferencesManagerControl _preferencesManager;
        private ApiClientProviderControl _apiClientProvider;
        /// <summary>
        /// Created lazily by the first ConnectAsync and then reused, so its refusal backoff carries
        /// across reconnect attempts.
        /// </summary>
        private BusTunnelTokenGate _tunnelGate;
        private DesktopConfigurationProviderControl _desktopConfigProvider;
        private SanitizerControl _sanitizer;
        /// <summary>
        /// Non-null only while a simulation runs. Disconnect is the only place it is disposed.
        /// </summary>
        private DiagnosticSimulator _simulator;

        // Cached configuration
        private ResourceAffinityConfiguration _resourceAffinity;
        /// <summary>
        /// Cleared when the resource affinity changes, so a later connection waits for a fresh
        /// configuration.
        /// </summary>
        private EnterInstanceViewModel _instanceConfig;

        // Exposed for other components
        public IConnection Connection { get; private set; }
        /// <summary>
        /// Subscribers are called synchronously on whichever thread calls OnNext, either a receiver
        /// callback or the simulator coroutine.
        /// </summary>
        public IObservable<Span> SpanReceived => _spanReceived;
        public IObservable<Log> LogReceived => _logReceived;
        /// <summary>
        /// Exposes the live queues themselves, so readers can see items being added and trimmed
        /// while they enumerate.
        /// </summary>
        public ConcurrentQueue<Log> RecentLogs => _recentLogs;
        public ConcurrentQueue<Span> RecentErrorSpans => _recentErrorSpans;
        public IDiagnosticReceiver<ExportTraceServiceRequest> TraceReceiver => _traceReceiver;

        /// <summary>
        /// True while a replay window is open. Combine with <see cref="ReplayWindow"/> to see
        /// which window is awaited.
        /// </summary>
        public bool IsApplyingReplay { get; private set; }

        /// <summary>
        /// The episode window that <see cref="IsApplyingReplay"/> is awaiting, or null during
        /// live flow.
        /// </summary>
        public (DateTime From, DateTime To)? ReplayWindow { get; private set; }

        /// <summary>
        /// Opens the receive window for a replay request covering the given range.
        /// </summary>
        public void BeginReplay(DateTime from, DateTime to)
        {
            // The flag and window are set first, and then the monitor starts timing from the
            // current UTC time.
            IsApplyingReplay = true;
            ReplayWindow = (from, to);
            ReplayArrivals.BeginWindow(from, to, DateTime.UtcNow);
            _logger?.LogInformation("Awaiting spans for {From:O}..{To:O} (UTC)", from, to);
        }
        public void EndReplay()
        {
            // Clears the flag and the window together, so IsApplyingReplay and ReplayWindow always
            // agree.
            IsApplyingReplay = false;
            ReplayWindow = null;
            ReplayArrivals.EndWindow();
        }

        /// <summary>
        /// Provides a fresh general API client — null until the operator is signed in.
        /// </summary>
        internal IGeneralClient CreateGeneralClient()
        {
            // Returns null when the provider is missing or reports no valid token, so callers must
            // check for null.
            return (_apiClientProvider != null && _apiClientProvider.HasValidToken())
                ? _apiClientProvider.GetGeneralClient()
                : null;
        }

        public void Update()
        {
            // Example: with DebounceSeconds 0.5 and the last event at t=10.0, a message at t=10.2
            // raises the event on the first frame at or after t=10.5. Every message in between
            // produces that one event.
            if (_messageDirty && Time.time - _lastTouchTime >= DebounceSeconds)
            {
                // Cleared before the handlers run, so a message that arrives during them re-arms
                // the flag for a later frame.
                _messageDirty = false;
                _lastTouchTime = Time.time;
                OnDiagnosticsReceived.Invoke();
            }

            // Reports a silence in the replay window at most as often as the monitor allows.
            if (ReplayArrivals.ShouldReportSilence(DateTime.UtcNow))
            {
                _logger?.LogWarning(
                    "No replayed spans arrived within {Threshold:F0}s for {Window}. The request was "
                    + "published and grid-stamped, so this is upstream of the client: check that the "
                    + "Analytics worker is consuming ReplayRequestMessage, that it finds rows for "
                    + "this grid, and that it replies on the exchange this session consumes. "
                    + "{Live} live spans arrived meanwhile, so the bus itself is alive.",
                    ReplayArrivals.SilenceThreshold.TotalSeconds,
                    ReplayArrivals.Summary(),
                    ReplayArrivals.LiveSpanCount);
            }
        }

        /// <summary>
        /// Application instances may be killed mid-connection. We don't want the receiver or
        /// threads to fail fast for this.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void DisableReceiverFailFast()
        {
            // This static hook runs before the first scene loads, so the setting is already in
            // place when any receiver is created.
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Ties disposal of both subjects to this component's lifetime.
            _spanReceived.DisposeWith(this);
            _logReceived.DisposeWith(this);

            _logger = this.GetLogger<DiagnosticsReceiverControl>();
            _preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
            _desktopConfigProvider = this.GetSingleInstanceComponent<DesktopConfigurationProviderControl>();
            _sanitizer = this.GetSingleInstanceComponent<SanitizerControl>();

            // Subscribe to config changes
            _desktopConfigProvider.OnLoaded.AddListener(OnInstanceConfigLoaded);
            // The listeners are registered before the cached values are checked below, so a load
            // that completes after the check still reaches this component.
            _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.AddListener(OnResourceAffinityChanged);
            _preferencesManager.OnLoaded.AddListener(OnPreferencesLoaded);

            // Connect with cached values if available
            if (!_apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                // Enabling requires a configured affinity. This exception is thrown after the
                // three listeners above are already registered.
                throw new Exception("No resource affinity");
            }

            _resourceAffinity = _apiClientProvider.ResourceAffinityProvider.Value;

            // If the instance configuration loaded before this component was enabled, connect now
            // instead of waiting for OnLoaded.
            if (_desktopConfigProvider.IsConfigured)
            {
                OnInstanceConfigLoaded(_desktopConfigProvider.Value);
            }

            if (_preferencesManager.IsConfigured)
            {
                // Preferences loaded before this component was enabled (at sign-in) are read here.
                OnPreferencesLoaded(_preferencesManager.Value);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // The connection is torn down first, and only then are the listeners detached.
            Disconnect();

            if (_desktopConfigProvider != null)
            {
                _desktopConfigProvider.OnLoaded.RemoveListener(OnInstanceConfigLoaded);
            }

            if (_apiClientProvider != null)
            {
                _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.RemoveListener(OnResourceAffinityChanged);
            }

            if (_preferencesManager != null)
            {
                _preferencesManager.OnLoaded.RemoveListener(OnPreferencesLoaded);
            }
        }

        private void OnResourceAffinityChanged(ResourceAffinityConfiguration config)
        {
            // Stores the new affinity and drops the instance configuration and the connection. No
            // reconnect happens here; one occurs only when OnInstanceConfigLoaded fires again.
            _resourceAffinity = config;
            _instanceConfig = null;
            Disconnect();
        }

        private void OnInstanceConfigLoaded(EnterInstanceViewModel config)
        {
            _instanceConfig = config;

            // Connect using passed config if available
            if (EnabledEx && !CancellationToken.IsCancellationRequested)
            {
                Connect(config);
            }
        }

        private void OnPreferencesLoaded(PreferencesConfiguration config)
        {
            // A null configuration is ignored. The simulation settings below are read from the
            // manager's current Value, not from this parameter.
            if (config == null) return;

            if (_preferencesManager.Value.SimulateData)
            {
                // Only create new simulation
                if (_simulator != null) return;
                
                // The simulator receives the same subjects used for bus data, plus a facility
                // count and a per-trace delay in milliseconds.
                _simulator = new DiagnosticSimulator(
                    _spanReceived,
                    _logReceived,
                    _preferencesManager.Value.SimulatedFacilityCount,
                    TimeSpan.FromMilliseconds(_preferencesManager.Value.SimulationTraceDelayMilliseconds));
                StartCoroutine(_simulator.Run());
            }
        }

        public void Connect(EnterInstanceViewModel instanceConfig)
        {
            // Replaces any existing connection, raising OnDisconnected before the new attempt
            // starts.
            if (Connection != null)
            {
                Disconnect();
            }
            
            // A missing bus configuration fails right away, without starting a coroutine.
            if (instanceConfig.Bus == null)
            {
                _logger.LogWarning("No bus configuration in instance context");
                OnConnectFailed.Invoke("No bus configuration available");
                return;
            }

            if (!string.IsNullOrEmpty(instanceConfig.Bus.ProxyUrl))
            {
                _logger.LogInformation("Bus proxy URL available: {ProxyUrl}", instanceConfig.Bus.ProxyUrl);
            }

            // Passes the component's CancellationToken, which Connector links with its own
            // timeout.
            StartCoroutine(Connector(instanceConfig, CancellationToken));
        }

        /// <summary>
        /// Coroutine that connects to the bus with retries and a timeout.
        /// </summary>
        private IEnumerator Connector(EnterInstanceViewModel instanceConfig, CancellationToken cancellationToken)
        {
            if (_connecting)
            {
                yield break;
            }

            try
            {
                _connecting = true;

                _logger.LogInformation("Connecting");

                // When offline, the coroutine exits before OnConnecting, so no connecting or
                // failed event is raised; the finally block still clears _connecting.
                if (!_apiClientProvider.IsOnline())
                {
                    // Dirty from signed in but offline
                    yield break;
                }

                OnConnecting.Invoke();

                // The 180-second limit covers every retry attempt and backoff delay together. The
                // linked token cancels when either the timeout or the component token fires.
                using var timeOutCts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeOutCts.Token);
                var linkedCancellationToken = cts.Token;

                ConnectData connectData = null;
                Exception connectException = null;

                // The coroutine waits for the pipeline task, and the two callbacks store its
                // result or its exception in the locals checked below.
                yield return this.RunAsyncInCoroutine(
                    _connectRetryPipeline.ExecuteAsync(async ct =>
                    {
                        try
                        {
                            return await ConnectAsync(instanceConfig, ct).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Each failed attempt is logged and then rethrown, so the pipeline
                            // sees it and decides whether to retry.
                            _logger.LogWarning(ex, "Bus connection attempt failed, retrying...");
                            throw;
                        }
                    }, linkedCancellationToken).AsTask(),
                    data => connectData = data,
                    ex => connectException = ex);

                // Exceptions are checked before cancellation, so a cancellation that surfaces as
                // an exception is reported through this branch with its message.
                if (connectException != null)
                {
                    _logger.LogError(connectException, "Bus connection failed");
                    // GetBaseException unwraps nested exceptions, so the reported message comes
                    // from the innermost cause.
                    OnConnectFailed.Invoke("Connection failed: " + connectException.GetBaseException().Message);
                    yield break;
                }

                // This branch is reached only when the token was cancelled but no exception was
                // recorded.
                if (linkedCancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Bus connection timed out");
                    OnConnectFailed.Invoke("Time out occurred while connecting.");
                    yield break;
                }

                if (connectData == null)
                {
                    _logger.LogError("Bus connection returned no data");
                    OnConnectFailed.Invoke("No connection data");
                    yield break;
                }

                OnConnected.Invoke(connectData);
            }
            finally
            {
                // Runs on every exit path, whether yield break, normal completion or exception, so
                // a later Connect can proceed.
                _connecting = false;
            }
        }

        private async Task<ConnectData> ConnectAsync(EnterInstanceViewModel instanceConfig, CancellationToken cancellationToken)
        {
            // The field is copied once to a local for the validation below.
            var resourceAffinity = _resourceAffinity;

            // Rejects a missing affinity, a missing grid id, or Guid.Empty.
            if (resourceAffinity == null || resourceAffinity.GridSecondaryId == null || resourceAffinity.GridSecondaryId == Guid.Empty)
            {
                throw new Exception("No grid is selected to connect to");
            }

            var gridSecondaryId = resourceAffinity.GridSecondaryId.Value;

            var bus = instanceConfig.Bus;
            var exchange = bus.Exchange;

            // Always get environment name from instance context
            var envName = instanceConfig.Instance.Name;

            // The proxy is the only supported route. An empty ProxyUrl fails the attempt, and the
            // retry pipeline retries it.
            if (string.IsNullOrEmpty(bus.ProxyUrl))
            {
                throw new Exception("No bus proxy URL available — direct RabbitMQ connections are no longer supported");
            }

            // Example: exchange "diag", the grid id in default hyphenated Guid form, and machine
            // "WS01" give "diag-<guid>-WS01". Any slashes are replaced with hyphens in the
            // connection name below.
            var suffix = string.Format("{0}-{1}-{2}", bus.Exchange, _resourceAffinity.GridSecondaryId, System.Environment.MachineName);
            var proxyUrl = bus.ProxyUrl;
            var proxyUri = new Uri(proxyUrl);

            // The AMQP URI reuses only the proxy URL's host and port. If the proxy URL has no
            // explicit port, Uri.Port supplies the scheme's default, for example 443 for https.
            var connectionInformation = new DirectConnectionInformation
            {
                Name = "IF.APM.App.Unity.HDRP:" + suffix.Replace("/", "-"),
                Exchange = exchange,
                Tls = false,
                Uri = new Uri($"amqp://{proxyUri.Host}:{proxyUri.Port}"),
                UserName = "pat",
                Password = "proxy-managed",
            };

            // The socket factory acquires a short-lived scoped PAT and opens the proxy tunnel with it.
            var tunnelGate = _tunnelGate ?? (_tunnelGate = new BusTunnelTokenGate(() =>
                _apiClientProvider != null && _apiClientProvider.HasValidToken()));
            // The connection library calls this factory whenever it needs a socket. It ignores the
            // address family and blocks on the async token and tunnel calls because the factory
            // must return synchronously.
            connectionInformation.SocketFactory = family =>
            {
                try
                {
                    // The gate can throw BusTunnelDeferredException to postpone a token request.
                    // The exception is logged and rethrown, so this socket attempt fails.
                    tunnelGate.BeforeTokenRequest(cancellationToken);
                }
                catch (BusTunnelDeferredException deferred)
                {
                    // Matched on the exact reason string. Only "no signed-in token" is logged as a
                    // warning; every other deferral is logged at debug level.
                    if (deferred.Reason == "no signed-in token")
                    {
                        _logger.LogWarning("{Message}", deferred.Message);
                    }
                    else
                    {
                        _logger.LogDebug("{Message}", deferred.Message);
                    }
                    throw;
                }

                string patToken;
                try
                {
                    // Requests a token that expires in 15 minutes, scoped to this grid with the
                    // BusTunnelScopes list and no facility or stream.
                    var tokenResponse = _apiClientProvider.GetSecurityClient()
                        .CreatePersonalAccessTokenAsync(new TokenCreateModel(
                            expiresInMinutes: 15,
                            gridSecondaryId: gridSecondaryId,
                            facilitySecondaryId: null,
                            streamSecondaryId: null,
                            scopes: BusTunnelScopes),
                            cancellationToken)
                        .GetAwaiter().GetResult();
                    patToken = tokenResponse.AccessToken;
                }
                catch (ApiException apiException)
                {
                    // Every refusal is reported to the gate, which returns the wait before the
                    // next token request; that wait goes into the log.
                    var retryIn = tunnelGate.OnRefused();
                    _logger.LogError(
                        "Bus tunnel token request refused: {StatusCode}; next request in {RetryIn}",
                        apiException.StatusCode,
                        retryIn);
                    throw;
                }
                catch (Exception exception) when (!(exception is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    var retryIn = tunnelGate.OnRefused();
                    _logger.LogWarning(
                        "Bus tunnel token request failed ({Type}); next request in {RetryIn}",
                        exception.GetType().Name,
                        retryIn);
                    throw;
                }

                _logger.LogInformation("Acquired scoped PAT for bus proxy tunnel");

                ProxiedTcpClient proxiedClient;
                try
                {
                    // Opens the tunnel to the proxy URL, authenticated with the token just
                    // obtained.
                    proxiedClient = ProxiedTcpClient.ConnectAsync(proxyUrl, patToken, cancellationToken)
                        .GetAwaiter().GetResult();
                }
                catch (Exception exception) when (!(exception is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    var retryIn = tunnelGate.OnRefused();
                    _logger.LogWarning(
                        "Bus tunnel connect failed ({Type}); next token request in {RetryIn}",
                        exception.GetType().Name,
                        retryIn);
                    throw;
                }

                // Success is reported only after both the token and the tunnel were obtained.
                tunnelGate.OnSucceeded();
                return proxiedClient;
            };

            // Each Base64 string becomes one key, and all keys share one version, defaulting to 1.
            // An invalid Base64 string throws FormatException and fails the attempt.
            if (bus.Encryption?.SymmetricKeys != null && bus.Encryption.SymmetricKeys.Count > 0)
            {
                var keyVersion = bus.Encryption.KeyVersion ?? 1;
                connectionInformation.EncryptionKeys = bus.Encryption.SymmetricKeys
                    .Select(k => new EncryptionKeyInfo(keyVersion: keyVersion, keyBytes: Convert.FromBase64String(k)))
                    .ToList();
                _logger.LogInformation("Encryption enabled: {KeyCount} key(s), version {KeyVersion}",
                    bus.Encryption.SymmetricKeys.Count, keyVersion);
            }

            _logger.LogInformation("Connecting to bus via proxy: {ProxyUrl}", proxyUrl);
            // Connection is set before the receivers start. If creating or starting the receivers
            // throws, the receivers and Connection are disposed and cleared before rethrowing.
            Connection = await IF.APM.Client.Direct.ConnectionFactory.GetConnectionAsync(connectionInformation, cancellationToken).ConfigureAwait(false);

            try
            {
                CreateReceivers(connectionInformation, cancellationToken);
                await StartReceivers(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                _traceReceiver?.Dispose();
                _traceReceiver = null;

                _logReceiver?.Dispose();
                _logReceiver = null;

                Connection?.Dispose();
                Connection = null;
                throw;
            }

            _logger.LogInformation("Bus connected via proxy: {ProxyUrl}", proxyUrl);

            // HubHost holds the proxy URL, and EnvironmentName and GridName both hold the instance
            // name.
            return new ConnectData { Connected = true, EnvironmentName = envName, GridName = envName, HubHost = proxyUrl };
        }

        private void CreateReceivers(DirectConnectionInformation connectionInformation, CancellationToken cancellationToken)
        {
            // The affinity field is checked again here, since it can change after ConnectAsync
            // read it.
            if (_resourceAffinity?.GridSecondaryId == null || _resourceAffinity.GridSecondaryId == Guid.Empty)
            {
                throw new Exception("No grid is selected to connect to");
            }

            var gridSecondaryId = _resourceAffinity.GridSecondaryId.Value;

            // Bound to the configured exchange for this grid, with a prefetch count of 10.
            _traceReceiver = new GridTransientDiagnosticReceiver<ExportTraceServiceRequest>(
                _logger,
                Connection,
                connectionInformation.Exchange,
                gridSecondaryId,
                10);
            _traceReceiver.MessageReceived += (sender, context) =>
            {
                // One message can flatten into many spans. Each span has its own try, so one
                // failing subscriber does not stop the others.
                var spans = OtelFlattener.FlattenSpans(context.Message);
                foreach (var span in spans)
                {
                    try
                    {
                        // Track error spans
                        if (span.HasError())
                        {
                            // With capacity 200, the 201st error span makes the loop drop the
                            // oldest one.
                            _recentErrorSpans.Enqueue(span);
                            while (_recentErrorSpans.Count > RecentBufferCapacity)
                            {
                                _recentErrorSpans.TryDequeue(out _);
                            }
                        }

                        // Log the first replayed span of an open replay window.
                        if (ReplayArrivals.RecordSpan(span.IsReplay(), DateTime.UtcNow) == ReplayArrival.First)
                        {
                            _logger?.LogInformation(
                                "First replayed span arrived after {Seconds:F1}s: {SpanName} ({Service})",
                                ReplayArrivals.TimeToFirstSpan?.TotalSeconds ?? 0,
                                span.SpanName ?? "(null)",
                                span.ServiceName ?? "(null)");
                        }

                        // Sanitizing happens before OnNext, so subscribers receive the sanitized
                        // span.
                        _sanitizer?.Sanitize(span);
                        _spanReceived.OnNext(span);
                    }
                    catch (Exception e)
                    {
                        // The attribute strings are built only on failure. The logged fields
                        // differ depending on whether the span has a TraceId.
                        var resourceAttrs = span.ResourceAttributes != null ? string.Join(", ", span.ResourceAttributes.Select(kv => $"{kv.Key}={kv.Value}")) : "(none)";
                        var attrs = span.Attributes != null ? string.Join(", ", span.Attributes.Select(kv => $"{kv.Key}={kv.Value}")) : "(none)";
                        if (string.IsNullOrEmpty(span.TraceId))
                        {
                            _logger.LogWarning(e,
                                "Span has no TraceId — Name: {SpanName}, Service: {ServiceName}, SpanId: {SpanId}, ParentSpanId: {ParentSpanId}, Kind: {SpanKind}, StatusCode: {StatusCode}, StartTime: {StartTime:O}, ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
                                span.SpanName ?? "(null)",
                                span.ServiceName ?? "(null)",
                                span.SpanId ?? "(null)",
                                span.ParentSpanId ?? "(null)",
                                span.SpanKind,
                                span.StatusCode,
                                span.StartTime,
                                resourceAttrs,
                                attrs);
                        }
                        else
                        {
                            _logger.LogWarning(e,
                                "Span subscriber failed — TraceId: {TraceId}, Name: {SpanName}, Service: {ServiceName}, Kind: {SpanKind}, StatusCode: {StatusCode}, ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
                                span.TraceId,
                                span.SpanName ?? "(null)",
                                span.ServiceName ?? "(null)",
                                span.SpanKind,
                                span.StatusCode,
                                resourceAttrs,
                                attrs);
                        }
                    }
                }
                // Set once per message, after all of its spans, including a message that flattens
                // to no spans.
                _messageDirty = true;
            };

            _logReceiver = new GridTransientDiagnosticReceiver<ExportLogsServiceRequest>(
                _logger,
                Connection,
                connectionInformation.Exchange,
                gridSecondaryId,
                10);
            _logReceiver.MessageReceived += (sender, context) =>
            {
                var logs = OtelFlattener.FlattenLogs(context.Message);
                foreach (var log in logs)
                {
                    try
                    {
                        // Each log is sanitized before it is buffered and published, so the recent
                        // buffer and subscribers see the same sanitized log.
                        _sanitizer?.Sanitize(log);
                        _recentLogs.Enqueue(log);
                        while (_recentLogs.Count > RecentBufferCapacity)
                        {
                            _recentLogs.TryDequeue(out _);
                        }

                        _logReceived.OnNext(log);
                    }
                    catch (Exception e)
                    {
                        // Log-subscriber failures go to the Unity console instead of _logger,
                        // followed by the exception itself.
                        if (string.IsNullOrEmpty(log.TraceId))
                        {
                            Debug.LogWarning($"Log has no TraceId — Body: {log.Body ?? "(null)"}, Service: {log.ServiceName ?? "(null)"}, " +
                                             $"Severity: {log.SeverityText ?? "(null)"} ({log.SeverityNumber}), " +
                                             $"Timestamp: {log.Timestamp:O}");
                        }
                        else
                        {
                            Debug.LogWarning($"Log subscriber failed — TraceId: {log.TraceId}, Body: {log.Body ?? "(null)"}, Service: {log.ServiceName ?? "(null)"}, " +
                                             $"Severity: {log.SeverityText ?? "(null)"} ({log.SeverityNumber})");
                        }
                        Debug.LogException(e);
                    }
                }
                // Set once per message, mirroring the trace receiver, so Update raises the
                // debounced event.
                _messageDirty = true;
            };
        }

        private async Task StartReceivers(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting receivers");

            try
            {
                // The trace receiver starts first. If it throws, the log receiver is never
                // started, and the caller's catch disposes both.
                await _traceReceiver.StartAsync(cancellationToken);
                await _logReceiver.StartAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                // Wraps the failure with a prefix while keeping the original exception as the
                // inner exception.
                throw new Exception("Failed to consume diagnostics: " + exception.Message, exception);
            }
        }

        public void Disconnect()
        {
            // Recorded before teardown, so OnDisconnected fires only if a connection existed. The
            // simulator is disposed either way.
            var wasConnected = Connection != null;
            _simulator?.Dispose();
            _simulator = null;

            _traceReceiver?.Dispose();
            _traceReceiver = null;

            _logReceiver?.Dispose();
            _logReceiver = null;

            Connection?.Dispose();
            Connection = null;

            if (wasConnected) OnDisconnected.Invoke();
        }

        /// <summary>
        /// Passed to OnConnected listeners. Only ConnectAsync fills it in.
        /// </summary>
        public class ConnectData
        {
            public bool Connected { get; set; }
            public string EnvironmentName { get; set; }
            public string GridName { get; set; }
            public string HubHost { get; set; }
        }

        /// <summary>
        /// Concrete serializable subclasses, so Unity can serialize these events and show them in
        /// the Inspector.
        /// </summary>
        [Serializable]
        public class ReceiverConnectingEvent : UnityEvent
        {
        }

        [Serializable]
        public class ReceiverConnectEvent : UnityEvent<ConnectData>
        {
        }

        [Serializable]
        public class ReceiverConnectFailedEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class ReceiverDisconnectEvent : UnityEvent
        {
        }

        /// <summary>
        /// Transient receiver bound to a custom routing key pattern targeting a specific grid.
        /// </summary>
        private class GridTransientDiagnosticReceiver<T> : TransientDiagnosticReceiver<T>
        {
            /// <summary>
            /// The routing pattern is a dot followed by the grid id in "N" format, which is 32 hex
            /// digits with no hyphens.
            /// </summary>
            public GridTransientDiagnosticReceiver(
                ILogger log,
                IConnection connection,
                string exchangeName,
                Guid gridSecondaryId,
                ushort prefetchCount = 10)
                : base(
                    log,
                    connection,
                    exchangeName,
                    bindingStrategy: BindingStrategy.Custom($".{gridSecondaryId:N}"),
                    prefetchCount: prefetchCount)
            {
            }

            protected override string GetRoutingKey(T message = default)
            {
                // Returns the base routing key unchanged.
                return base.GetRoutingKey(message);
            }
        }
        
        /// <summary>
        /// The single scope requested for every bus tunnel token.
        /// </summary>
        private static readonly string[] BusTunnelScopes = { "read" };
    }
}
