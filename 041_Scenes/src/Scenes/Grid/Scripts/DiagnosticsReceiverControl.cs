/*
 * Connects the grid scene to a message bus through an HTTP proxy tunnel. It receives trace and log
 * export messages for the selected grid and republishes the flattened spans and logs on observable
 * subjects, keeping bounded buffers of recent logs and errored spans. OnEnable resolves the
 * provider components and listens for config, affinity and preference changes. A loaded instance
 * configuration calls Connect, which starts a coroutine running ConnectAsync under a retry
 * pipeline and a 180-second timeout, then raises the connected or failed events. Receiver
 * callbacks only set a dirty flag, which Update turns into a debounced UnityEvent, and Disconnect
 * tears everything down.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Dto.Adx.Data;
using IF.Encryption;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.App;
using IF.Unity.APM.Bus.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using Polly;
using Polly.Retry;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using UnityEngine;
using UnityEngine.Events;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Scenes.Grid.Scripts
{
	public class DiagnosticsReceiverControl : StrictMonoBehaviour, IDiagnosticsReceiverControl
	{
		#region Receiver Properties

		/// <summary>
		/// Subjects are handed to the simulator as well as fed by the receivers, so subscribers see
		/// bus and simulated data through the same observables.
		/// </summary>
		private readonly Subject<Span> _spanReceived = new Subject<Span>();
		private readonly Subject<Log> _logReceived = new Subject<Log>();
		private IDiagnosticReceiver<ExportTraceServiceRequest> _traceReceiver;
		private IDiagnosticReceiver<ExportLogsServiceRequest> _logReceiver;

		/// <summary>Max items retained in the recent log / error span buffers.</summary>
		[Tooltip("Max items retained in the recent log / error span buffers.")]
		[Range(1, 1000)]
		public int RecentBufferCapacity = 200;

		/// <summary>
		/// Both queues are trimmed in the receive callbacks right after each enqueue. With capacity
		/// 200, the 201st item causes one dequeue of the oldest. Lowering the capacity therefore
		/// only shrinks a queue when its next item arrives.
		/// </summary>
		private readonly ConcurrentQueue<Log> _recentLogs = new ConcurrentQueue<Log>();
		private readonly ConcurrentQueue<Span> _recentErrorSpans = new ConcurrentQueue<Span>();

		/// <summary>
		/// Polly pipeline wrapping the per-attempt work of bus connect (token, tunnel,
		/// RabbitMQ handshake) so a handful of transient failures don't tank the whole operation.
		/// </summary>
		private static readonly ResiliencePipeline _connectRetryPipeline = new ResiliencePipelineBuilder()
			.AddRetry(new RetryStrategyOptions
			{
				MaxRetryAttempts = 3,
				BackoffType = DelayBackoffType.Exponential,
				Delay = TimeSpan.FromSeconds(2),
				ShouldHandle = new PredicateBuilder().Handle<Exception>(),
			})
			.Build();

		#endregion

		#region Unity Events

		public ReceiverConnectingEvent OnConnecting = new ReceiverConnectingEvent();
		public ReceiverConnectEvent OnConnected = new ReceiverConnectEvent();
		public ReceiverConnectFailedEvent OnConnectFailed = new ReceiverConnectFailedEvent();
		public ReceiverDisconnectEvent OnDisconnected = new ReceiverDisconnectEvent();

		[Header("Diagnostics Touch")]
		[Tooltip("Fired (debounced) when any diagnostics message is received.")]
		public UnityEvent OnDiagnosticsReceived = new UnityEvent();

		[Tooltip("Minimum seconds between OnDiagnosticsReceived invocations.")]
		public float DebounceSeconds = 0.5f;

		/// <summary>
		/// Written by receiver callbacks and read and cleared by Update; volatile keeps the write
		/// visible across threads.
		/// </summary>
		private volatile bool _messageDirty;
		/// <summary>
		/// Starts at 0, so the first invocation waits until Time.time reaches DebounceSeconds.
		/// </summary>
		private float _lastTouchTime;

		#endregion

		/// <summary>
		/// True only while a Connector coroutine is between its flag set and its finally block.
		/// </summary>
		private bool _connecting;
		private ILogger _logger;
		private PreferencesManagerControl _preferencesManager;
		private ApiClientProviderControl _apiClientProvider;
		private DesktopConfigurationProviderControl _desktopConfigProvider;
		private SanitizerControl _sanitizer;
		private DiagnosticSimulator _simulator;

		private ResourceAffinityConfiguration _resourceAffinity;
		private EnterInstanceViewModel _instanceConfig;

		#region IDiagnosticsReceiverControl Implementation

		/// <summary>
		/// Assigned inside ConnectAsync before the receivers are built, and nulled both by
		/// Disconnect and by ConnectAsync's failure cleanup.
		/// </summary>
		public IConnection Connection { get; private set; }

		public IObservable<Span> SpanReceived => _spanReceived;

		public IObservable<Log> LogReceived => _logReceived;

		/// <summary>
		/// Ring-buffer of recent logs received from the bus. Capped at
		/// <see cref="RecentBufferCapacity"/>.
		/// </summary>
		public ConcurrentQueue<Log> RecentLogs => _recentLogs;

		/// <summary>Same as <see cref="RecentLogs"/>, but restricted to spans that
		/// <see cref="SpanExtensions.HasError"/> reports as errored.</summary>
		public ConcurrentQueue<Span> RecentErrorSpans => _recentErrorSpans;

		public IDiagnosticReceiver<ExportTraceServiceRequest> TraceReceiver => _traceReceiver;

		#endregion

		protected override void Update()
		{
			base.Update();
			// Many messages between frames collapse into one invocation. With DebounceSeconds 0.5
			// and the last touch at 10.0, messages at 10.1 and 10.3 keep the flag set. The event
			// then fires once, on the first frame where Time.time is at least 10.5.
			if (_messageDirty && (Time.time - _lastTouchTime) >= DebounceSeconds)
			{
				_messageDirty = false;
				_lastTouchTime = Time.time;
				OnDiagnosticsReceived.Invoke();
			}
		}

		#region Event Handlers

		protected override void OnEnable()
		{
			base.OnEnable();

			_spanReceived.DisposeWith(this);
			_logReceived.DisposeWith(this);

			_logger = this.GetLogger<DiagnosticsReceiverControl>();
			_preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
			_apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
			_desktopConfigProvider = this.GetSingleInstanceComponent<DesktopConfigurationProviderControl>();
			_sanitizer = this.GetSingleInstanceComponent<SanitizerControl>();

			// Listeners are added before the current state is checked, so a config loaded later is
			// still seen, while one already loaded is handled just below.
			_desktopConfigProvider.OnLoaded.AddListener(OnInstanceConfigLoaded);
			_apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.AddListener(OnResourceAffinityChanged);
			_preferencesManager.OnLoaded.AddListener(OnPreferencesLoaded);

			// The exception leaves the three listeners registered and _resourceAffinity unset;
			// OnDisable removes the listeners because their provider fields were assigned.
			if (!_apiClientProvider.ResourceAffinityProvider.IsConfigured)
			{
				throw new Exception("No resource affinity");
			}

			_resourceAffinity = _apiClientProvider.ResourceAffinityProvider.Value;

			if (_desktopConfigProvider.IsConfigured)
			{
				OnInstanceConfigLoaded(_desktopConfigProvider.Value);
			}
		}

		protected override void OnDisable()
		{
			base.OnDisable();

			// Tears down the connection before unhooking listeners, so nothing stays connected
			// after the component is disabled.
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

		/// <summary>
		/// A new affinity invalidates the stored instance config and the live connection. No
		/// reconnect happens here; it waits for the next instance-config load.
		/// </summary>
		private void OnResourceAffinityChanged(ResourceAffinityConfiguration config)
		{
			_resourceAffinity = config;
			_instanceConfig = null;
			Disconnect();
		}

		/// <summary>
		/// The config is stored even when the component is disabled or its token is cancelled, but
		/// only an enabled, uncancelled component connects.
		/// </summary>
		private void OnInstanceConfigLoaded(EnterInstanceViewModel config)
		{
			_instanceConfig = config;

			if (!EnabledEx)
			{
				return;
			}
			if (CancellationToken.IsCancellationRequested)
			{
				return;
			}

			Connect(config);
		}

		/// <summary>
		/// At most one simulator runs at a time. Disconnect disposes and clears it, which lets a
		/// later preferences load start a new one. The settings are read from the manager's current
		/// value rather than from the argument.
		/// </summary>
		private void OnPreferencesLoaded(PreferencesConfiguration config)
		{
			if (config == null)
			{
				return;
			}
			if (!_preferencesManager.Value.SimulateData)
			{
				return;
			}
			if (_simulator != null)
			{
				return;
			}

			_simulator = new DiagnosticSimulator(
				_spanReceived,
				_logReceived,
				_preferencesManager.Value.SimulatedFacilityCount,
				TimeSpan.FromMilliseconds(_preferencesManager.Value.SimulationTraceDelayMilliseconds));
			StartCoroutine(_simulator.Run());
		}

		#endregion

		#region Connection Lifecycle

		/// <summary>
		/// Calls Disconnect first only when a connection exists. A missing Bus fails immediately
		/// through OnConnectFailed without starting a coroutine.
		/// </summary>
		public void Connect(EnterInstanceViewModel instanceConfig)
		{
			if (Connection != null)
			{
				Disconnect();
			}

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

			// The component's token is combined inside the coroutine with a 180-second timeout.
			StartCoroutine(Connector(instanceConfig, CancellationToken));
		}

		private IEnumerator Connector(EnterInstanceViewModel instanceConfig, CancellationToken cancellationToken)
		{
			// Guards against overlapping coroutines; this check sits outside the try so a second
			// Connect call while connecting leaves the flag set for the first.
			if (_connecting)
			{
				yield break;
			}

			// Cleared in the finally block, so every early exit below resets it.
			_connecting = true;

			try
			{
				_logger.LogInformation("Connecting");

				// Going offline ends the attempt silently: no failure event is raised, and only
				// the finally block runs.
				if (!_apiClientProvider.IsOnline())
				{
					yield break;
				}

				OnConnecting.Invoke();

				// Connect operations are cancelled if the entire operation takes longer than 3 minutes.
				using (var timeOutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(180)))
				using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeOutCancellationTokenSource.Token))
				{
					var linkedCancellationToken = cancellationTokenSource.Token;

					ConnectData connectData = null;
					Exception connectException = null;
					// The coroutine yields until the retried task finishes, and the two callbacks
					// capture either its result or its exception. With three retries, exponential
					// backoff and a 2 s base, a failing connect runs up to four attempts, waiting
					// roughly 2, 4 and 8 seconds between them. The retry pipeline is static, so
					// every instance shares this policy.
					yield return this.RunAsyncInCoroutine(
						// Polly retries transient failures from the attempt itself (token / tunnel /
						// handshake).
						_connectRetryPipeline.ExecuteAsync(async ct =>
						{
							try
							{
								return await ConnectAsync(instanceConfig, ct).ConfigureAwait(false);
							}
							catch (Exception e)
							{
								_logger.LogWarning(e, "Bus connection attempt failed, retrying...");
								throw; // let Polly see it and retry
							}
						}, linkedCancellationToken).AsTask(),
						data => connectData = data,
						ex => connectException = ex);

					// The exception check comes first. If cancellation surfaces as an exception,
					// it is reported here with its base message rather than as a timeout.
					if (connectException != null)
					{
						_logger.LogError(connectException, "Bus connection failed");
						OnConnectFailed.Invoke("Connection failed: " + connectException.GetBaseException().Message);
						yield break;
					}

					// Covers a task that finished without an exception after the linked token had
					// already been cancelled, by either the component or the timeout.
					if (linkedCancellationToken.IsCancellationRequested)
					{
						_logger.LogWarning("Bus connection timed out");
						OnConnectFailed.Invoke("Time out occurred while connecting.");
						yield break;
					}

					// A successful task with a null result is still treated as a failure, so
					// OnConnected always receives data.
					if (connectData == null)
					{
						_logger.LogError("Bus connection returned no data");
						OnConnectFailed.Invoke("No connection data");
						yield break;
					}

					OnConnected.Invoke(connectData);
				}
			}
			finally
			{
				_connecting = false;
			}
		}

		/// <summary>
		/// Runs once per retry attempt, so each attempt revalidates the grid, rebuilds connection
		/// settings and creates its own connection.
		/// </summary>
		private async Task<ConnectData> ConnectAsync(EnterInstanceViewModel instanceConfig, CancellationToken cancellationToken)
		{
			// The grid id is nullable, so both null and the empty Guid are rejected. Throwing here
			// goes through the retry pipeline like any other failure.
			if (_resourceAffinity?.GridSecondaryId == null || _resourceAffinity.GridSecondaryId == Guid.Empty)
			{
				throw new Exception("No grid is selected to connect to");
			}

			var bus = instanceConfig.Bus;
			var exchangeName = bus.Exchange;
			var environmentName = instanceConfig.Instance.Name;

			if (string.IsNullOrEmpty(bus.ProxyUrl))
			{
				throw new Exception("No bus proxy URL available — direct RabbitMQ connections are no longer supported");
			}

			// Connection name scoped to the exchange, the active grid and this machine.
			var virtualHost = $"{exchangeName}-{_resourceAffinity.GridSecondaryId}-{Environment.MachineName}";

			// For exchange "diag" on machine "WS1", the virtual host reads "diag-" followed by the
			// hyphenated grid Guid and "-WS1". The connection name prefixes it and replaces any
			// slashes with hyphens.
			var gridId = _resourceAffinity.GridSecondaryId.Value;
			var proxyUrl = bus.ProxyUrl;

			// Only the proxy's host and port feed the AMQP URI, while the full proxy URL goes to
			// the tunnel. A malformed URL throws here and is retried.
			var proxyUri = new Uri(proxyUrl);

			var connectionInformation = new DirectConnectionInformation
			{
				Name = $"IF.APM.App.Unity.HDRP:{virtualHost.Replace("/", "-")}",
				Exchange = exchangeName,
				Tls = false,
				Uri = new Uri($"amqp://{proxyUri.Host}:{proxyUri.Port}"),
				// Proxy uses the secure password from PAT auth. Dummy values for internal AMQP handshake.
				UserName = "pat",
				Password = "proxy-managed",
			};

			// Tunnel all RabbitMQ bytes over the HTTP/2 CONNECT proxy. The factory runs once per
			// AMQP connection create, so reconnects re-authenticate with a fresh PAT.
			connectionInformation.SocketFactory = _ =>
			{
				// Blocks synchronously on both the token request and the tunnel, using the
				// cancellation token of the attempt that built this factory. Each token is scoped
				// to the selected grid and valid for 15 minutes.
				var securityClient = _apiClientProvider.GetSecurityClient();
				var tokenRequest = new TokenCreateModel(
					minutesValid: 15,
					gridSecondaryId: gridId,
					apmEnvironmentId: null,
					scopes: null);
				var tokenResponse = securityClient.CreatePersonalAccessTokenAsync(tokenRequest, cancellationToken).GetAwaiter().GetResult();
				_logger.LogInformation("Acquired scoped PAT for bus proxy tunnel");
				var pat = tokenResponse.AccessToken;
				return ProxiedTcpClient.ConnectAsync(proxyUrl, pat, cancellationToken).GetAwaiter().GetResult();
			};

			// Every configured key gets the same version, defaulting to 1 when none is set; two
			// keys with no version both become version 1. A key that is not valid Base64 throws a
			// FormatException, which triggers a retry.
			if (bus.Encryption?.SymmetricKeys != null && bus.Encryption.SymmetricKeys.Count > 0)
			{
				var keyVersion = bus.Encryption.KeyVersion ?? 1;
				connectionInformation.EncryptionKeys = bus.Encryption.SymmetricKeys
					.Select(k => new EncryptionKeyInfo(keyVersion, Convert.FromBase64String(k))).ToList();
				_logger.LogInformation("Encryption enabled: {KeyCount} key(s), version {KeyVersion}", bus.Encryption.SymmetricKeys.Count, keyVersion);
			}

			_logger.LogInformation("Connecting to bus via proxy: {ProxyUrl}", proxyUrl);
			// Assigned before the receivers are built because CreateReceivers reads Connection. If
			// the receivers fail, they and Connection are disposed and cleared before rethrowing.
			Connection = await IF.APM.Client.Direct.ConnectionFactory.GetConnectionAsync(connectionInformation, cancellationToken).ConfigureAwait(false);

			// The prefix, when present, is bound as an extra routing key on the trace receiver
			// only.
			var additionalRoutingKeys = new List<string>();
			if (!string.IsNullOrEmpty(bus.RoutingKeyPrefix))
			{
				additionalRoutingKeys.Add(bus.RoutingKeyPrefix);
			}

			try
			{
				CreateReceivers(connectionInformation, cancellationToken);
				// Awaited so the receivers have started before success is reported, and a failure
				// reaches the retry pipeline.
				await StartReceivers(additionalRoutingKeys, cancellationToken).ConfigureAwait(false);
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

			// GridName is filled with the environment name, the same value as EnvironmentName.
			return new ConnectData
			{
				Connected = true,
				EnvironmentName = environmentName,
				GridName = environmentName,
				HubHost = proxyUrl,
			};
		}

		/// <summary>
		/// Repeats the grid check because it reads GridSecondaryId.Value directly.
		/// </summary>
		private void CreateReceivers(DirectConnectionInformation connectionInformation, CancellationToken cancellationToken)
		{
			if (_resourceAffinity?.GridSecondaryId == null || _resourceAffinity.GridSecondaryId == Guid.Empty)
			{
				throw new Exception("No grid is selected to connect to");
			}

			var gridSecondaryId = _resourceAffinity.GridSecondaryId.Value;

			// Scope this subscriber to the selected grid via a binding on
			// `.{gridSecondaryId:N}`, and pin prefetch at 10 so a fast publisher
			// doesn't drown the engine event loop.
			const ushort prefetchSize = 10;
			_traceReceiver = new GridTransientDiagnosticReceiver<ExportTraceServiceRequest>(_logger, Connection, connectionInformation.Exchange, gridSecondaryId, prefetchSize);
			// Each span has its own try, so a throwing subscriber only loses that span's delivery
			// and the rest of the message is still processed. The dirty flag is set once per
			// message after the loop, even when the message held no spans.
			_traceReceiver.MessageReceived += (sender, context) =>
			{
				foreach (var span in context.Message.FlattenSpans())
				{
					try
					{
						// Buffer error spans BEFORE emitting on the subject, so a subscriber
						// that backfills from RecentErrorSpans can't miss this span.
						if (span.HasError())
						{
							_recentErrorSpans.Enqueue(span);
							while (_recentErrorSpans.Count > RecentBufferCapacity)
								_recentErrorSpans.TryDequeue(out _);
						}

						_spanReceived.OnNext(span);
					}
					catch (Exception ex)
					{
						// Attribute lists are rendered only on failure, to log which span's data
						// made a subscriber throw.
						var attrs = span.ResourceAttributes != null
							? string.Join(", ", span.ResourceAttributes.Select(kv => $"{kv.Key}={kv.Value}"))
							: "(none)";
						var attrs2 = span.Attributes != null
							? string.Join(", ", span.Attributes.Select(kv => $"{kv.Key}={kv.Value}"))
							: "(none)";

						// Spans lacking a TraceId are logged with their span and parent ids and
						// start time instead, to help trace malformed input.
						if (string.IsNullOrEmpty(span.TraceId))
						{
							_logger.LogWarning(ex,
								"Span has no TraceId — Name: {SpanName}, Service: {ServiceName}, "
								+ "SpanId: {SpanId}, ParentSpanId: {ParentSpanId}, Kind: {SpanKind}, "
								+ "StatusCode: {StatusCode}, StartTime: {StartTime:O}, "
								+ "ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
								span.SpanName ?? "(null)",
								span.ServiceName ?? "(null)",
								span.SpanId ?? "(null)",
								span.ParentSpanId ?? "(null)",
								span.SpanKind,
								span.StatusCode,
								span.StartTime,
								attrs, attrs2);
						}
						else
						{
							_logger.LogWarning(ex,
								"Span subscriber failed — TraceId: {TraceId}, Name: {SpanName}, "
								+ "Service: {ServiceName}, Kind: {SpanKind}, StatusCode: {StatusCode}, "
								+ "ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
								span.TraceId,
								span.SpanName ?? "(null)",
								span.ServiceName ?? "(null)",
								span.SpanKind,
								span.StatusCode,
								attrs, attrs2);
						}
					}
				}
				_messageDirty = true;
			};

			_logReceiver = new GridTransientDiagnosticReceiver<ExportLogsServiceRequest>(_logger, Connection, connectionInformation.Exchange, gridSecondaryId, prefetchSize);
			// Unlike spans, every log is buffered, not just errors. The same buffer-before-emit
			// order and per-item isolation apply.
			_logReceiver.MessageReceived += (sender, context) =>
			{
				foreach (var log in context.Message.FlattenLogs())
				{
					try
					{
						_recentLogs.Enqueue(log);
						while (_recentLogs.Count > RecentBufferCapacity)
							_recentLogs.TryDequeue(out _);
						_logReceived.OnNext(log);
					}
					catch (Exception ex)
					{
						// Failures here go to the Unity console rather than to _logger, followed
						// by the exception itself.
						if (string.IsNullOrEmpty(log.TraceId))
						{
							Debug.LogWarning($"Log has no TraceId — Body: {log.Body ?? "(null)"}, "
							                 + $"Service: {log.ServiceName ?? "(null)"}, "
							                 + $"Severity: {log.SeverityText ?? "(null)"} ({log.SeverityNumber}), "
							                 + $"Timestamp: {log.Timestamp:O}");
						}
						else
						{
							Debug.LogWarning($"Log subscriber failed — TraceId: {log.TraceId}, "
							                 + $"Body: {log.Body ?? "(null)"}, "
							                 + $"Service: {log.ServiceName ?? "(null)"}, "
							                 + $"Severity: {log.SeverityText ?? "(null)"} ({log.SeverityNumber})");
						}
						Debug.LogException(ex);
					}
				}
				_messageDirty = true;
			};
		}

		/// <summary>
		/// Starts the trace receiver, then the log receiver, then binds the extra keys. Any failure
		/// is wrapped with a "Failed to consume diagnostics" message, and cleanup of partly started
		/// receivers is left to ConnectAsync's catch.
		/// </summary>
		private async Task StartReceivers(List<string> additionalRoutingKeys, CancellationToken cancellationToken)
		{
			_logger.LogInformation("Starting receivers");

			try
			{
				await _traceReceiver.StartAsync(cancellationToken);
				await _logReceiver.StartAsync(cancellationToken);

				foreach (var routingKey in additionalRoutingKeys)
				{
					await _traceReceiver.BindToAdditionalRoutingKeyAsync(routingKey, cancellationToken);
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"Failed to consume diagnostics: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Each member is disposed only if present and then nulled, so repeated calls do nothing
		/// further. It also stops the simulator, so an affinity change or reconnect ends simulated
		/// data too.
		/// </summary>
		public void Disconnect()
		{
			_simulator?.Dispose();
			_simulator = null;
			_traceReceiver?.Dispose();
			_traceReceiver = null;
			_logReceiver?.Dispose();
			_logReceiver = null;
			Connection?.Dispose();
			Connection = null;
		}

		#endregion

		#region Inner Types

		/// <summary>
		/// Binds on a suffix of "." plus the grid id in "N" format, 32 hex digits without hyphens,
		/// so only messages for the selected grid reach this receiver.
		/// </summary>
		private class GridTransientDiagnosticReceiver<T> : TransientDiagnosticReceiver<T>
		{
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
					// Custom binding on the grid id suffix.
					bindingStrategy: BindingStrategy.Custom($".{gridSecondaryId:N}"),
					prefetchCount: prefetchCount)
			{
			}

			protected override string GetRoutingKey(T message = default)
			{
				return base.GetRoutingKey(message);
			}
		}

		/// <summary>
		/// Payload passed to OnConnected after both receivers have started.
		/// </summary>
		public class ConnectData
		{
			public bool Connected { get; set; }
			public string EnvironmentName { get; set; }
			public string GridName { get; set; }
			public string HubHost { get; set; }
		}

		/// <summary>
		/// Concrete non-generic subclasses let Unity serialize these events and show them in the
		/// Inspector.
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

		#endregion
	}
}
