/*
 * Keeps the spans and logs of one trace and tells listeners as they arrive. SetTrace clears the
 * old data. If the component is active, it then starts a coroutine that copies matching items from
 * the storage repositories and subscribes to the receiver's live span and log streams, filtered by
 * the same TraceId. Every item goes through AddSpan or AddLog, which fill the lists under a lock
 * and then publish on a Subject. A trace set while disabled loads on the next OnEnable, while
 * OnDisable drops the trace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using IF.APM.Dto.Adx.Data;
using IF.Storage.Memory;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.IO.Scripts;
using Microsoft.Extensions.Logging;
using NaughtyAttributes;
using UnityEngine;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Loads the spans and logs of a trace from the local memory repositories,
    /// with live updates support.
    /// </summary>
    public class TraceDataService : StrictMonoBehaviour
    {
        // Internal data
        private IF.APM.Dto.Adx.Data.Span _contextTrace;
        /// <summary>
        /// Copied from the trace when SetTrace runs. The loader compares it with its own captured
        /// copy to tell whether the trace has changed since it started.
        /// </summary>
        private string _traceId;

        // Data storage
        private readonly List<IF.APM.Dto.Adx.Data.Span> _spans = new List<IF.APM.Dto.Adx.Data.Span>();
        /// <summary>
        /// Span ids already held, which lets AddSpan skip repeats.
        /// </summary>
        private readonly HashSet<string> _spanIds = new HashSet<string>();
        private readonly List<IF.APM.Dto.Adx.Data.Log> _logs = new List<IF.APM.Dto.Adx.Data.Log>();
        /// <summary>
        /// Only writes take this lock; the Spans and Logs properties hand out the underlying lists
        /// directly.
        /// </summary>
        private readonly object _dataLock = new object();

        // Observable event streams
        private readonly Subject<IF.APM.Dto.Adx.Data.Span> _spanAdded = new Subject<IF.APM.Dto.Adx.Data.Span>();
        private readonly Subject<IF.APM.Dto.Adx.Data.Log> _logAdded = new Subject<IF.APM.Dto.Adx.Data.Log>();
        private readonly Subject<Unit> _dataCleared = new Subject<Unit>();
        /// <summary>
        /// Fires once per load, after spans and logs for the current trace are added. It does not
        /// fire when storage is missing or when the trace changed mid-load.
        /// </summary>
        private readonly Subject<Unit> _initialDataLoaded = new Subject<Unit>();

        // Subscriptions
        private IDisposable _traceSubscription;
        /// <summary>
        /// Held so that UnsubscribeFromUpdates can end the previous trace's live feed before a new
        /// one starts.
        /// </summary>
        private IDisposable _logSubscription;

        #region Properties
        public IObservable<IF.APM.Dto.Adx.Data.Span> OnSpanAdded => _spanAdded;
        public IObservable<IF.APM.Dto.Adx.Data.Log> OnLogAdded => _logAdded;
        public IObservable<Unit> OnDataCleared => _dataCleared;
        public IObservable<Unit> OnInitialDataLoaded => _initialDataLoaded;

        public IReadOnlyList<IF.APM.Dto.Adx.Data.Span> Spans => _spans;
        public IReadOnlyList<IF.APM.Dto.Adx.Data.Log> Logs => _logs;
        public IF.APM.Dto.Adx.Data.Span ContextTrace => _contextTrace;
        public string TraceId => _traceId;
        public bool HasContext => _contextTrace != null;

        private ILogger _logger;
        private TemporaryStorageProviderControl _storageProvider;
        private DiagnosticsReceiverControl _receiver;
        #endregion

        protected override void OnEnable()
        {
            base.OnEnable();
            var loggerFactory = this.GetSingleInstanceComponent<LoggerFactoryControl>(true, true);
            _logger = loggerFactory.CreateLogger<TraceDataService>();
            _storageProvider = this.GetSingleInstanceComponent<TemporaryStorageProviderControl>(false, true);
            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(false, true);

            // Only true when SetTrace was called while the component was inactive, because
            // OnDisable clears the trace.
            if (_contextTrace != null)
            {
                StartCoroutine(LoadDataCoroutine());
                SubscribeToLiveUpdates();
            }
        }

        protected override void OnDisable()
        {
            UnsubscribeFromUpdates();
            ClearData();
            // Re-enabling therefore reloads nothing; a caller has to call SetTrace again.
            _contextTrace = null;
            _traceId = null;
            base.OnDisable();
        }

        /// <summary>
        /// Sets the trace context and triggers data loading.
        /// </summary>
        public void SetTrace(IF.APM.Dto.Adx.Data.Span trace)
        {
            // A null trace is ignored, and the current trace stays loaded.
            if (trace == null) return;

            // Unsubscribing before clearing stops live items of the old trace from landing after
            // the lists are emptied. OnDataCleared fires before the new trace id is stored.
            UnsubscribeFromUpdates();
            ClearData();
            _contextTrace = trace;
            _traceId = trace.TraceId;

            // While inactive, loading waits for OnEnable.
            if (isActiveAndEnabled)
            {
                StartCoroutine(LoadDataCoroutine());
                SubscribeToLiveUpdates();
            }
        }

        /// <summary>
        /// Clears the current trace context and data.
        /// </summary>
        public void ClearTrace()
        {
            UnsubscribeFromUpdates();
            ClearData();
            _contextTrace = null;
            _traceId = null;
        }

        private void ClearData()
        {
            lock (_dataLock)
            {
                _spans.Clear();
                _spanIds.Clear();
                _logs.Clear();
            }
            // Raised after the lock is released, and also when the lists were already empty.
            _dataCleared.OnNext(Unit.Default);
        }

        private IEnumerator LoadDataCoroutine()
        {
            // Without storage nothing is loaded and OnInitialDataLoaded never fires. Live updates
            // are set up separately and still run.
            if (_storageProvider == null)
            {
                _logger.LogWarning("TemporaryStorageProviderControl not found - cannot load data");
                yield break;
            }

            // Yield to allow injection system to populate
            yield return null;

            // Captured so the queries and the later staleness checks all use the trace this run
            // started with.
            var localTraceId = _traceId;
            var repo = _storageProvider.GetRepository<IF.APM.Dto.Adx.Data.Span>();
            _logger.LogInformation("[TraceDataService] Loading from storage provider instance {InstanceId}. TraceId: {TraceId}. Total items in repo: {TotalCount}",
                    _storageProvider.GetInstanceID(), localTraceId, repo.Items.Count);

            // ToList takes a snapshot before any AddSpan call raises events.
            var spans = repo.Items
                .Where(m => m.TraceId == localTraceId)
                .ToList();

            _logger.LogInformation("[TraceDataService] Found {SpanCount} spans matching TraceId {TraceId}",
                spans.Count, localTraceId);

            if (_traceId != localTraceId) yield break;

            foreach (var span in spans)
            {
                AddSpan(span);
            }

            // Spans and logs are added in different frames.
            yield return null;

            var logRepo = _storageProvider.GetRepository<IF.APM.Dto.Adx.Data.Log>();
            _logger.LogInformation("[TraceDataService] Total logs in repo: {TotalCount}", logRepo.Items.Count);

            var logs = logRepo.Items
                .Where(m => m.TraceId == localTraceId)
                .ToList();

            _logger.LogInformation("[TraceDataService] Found {LogCount} logs matching TraceId {TraceId}",
                logs.Count, localTraceId);

            // After the yield, SetTrace or ClearTrace may have changed the trace. In that case
            // this run stops without adding stale logs or signalling completion.
            if (_traceId != localTraceId) yield break;

            foreach (var log in logs)
            {
                AddLog(log);
            }

            // Live items may already have arrived before this fires, because the subscription
            // starts alongside loading.
            _initialDataLoaded.OnNext(Unit.Default);
        }

        private void SubscribeToLiveUpdates()
        {
            if (_receiver == null)
            {
                _logger.LogWarning("DiagnosticsReceiverControl not found - live updates disabled");
                return;
            }

            var localTraceId = _traceId;
            _logger.LogInformation("Subscribing to live updates for TraceId: {TraceId}", localTraceId);

            // The filter uses the captured id, so even before disposal this subscription passes
            // only its own trace's items.
            _traceSubscription = _receiver.SpanReceived
                .Where(m => m.TraceId == localTraceId)
                .Subscribe(span =>
                {
                    _logger.LogInformation("Live span received: {SpanName}", span.SpanName);
                    AddSpan(span);
                })
                .DisposeWith(this);

            _logSubscription = _receiver.LogReceived
                .Where(m => m.TraceId == localTraceId)
                .Subscribe(AddLog)
                .DisposeWith(this);
        }

        private void UnsubscribeFromUpdates()
        {
            // The null checks let this run when nothing is subscribed, and the fields are reset so
            // a second call does nothing.
            _traceSubscription?.Dispose();
            _traceSubscription = null;

            _logSubscription?.Dispose();
            _logSubscription = null;
        }

        private void AddSpan(IF.APM.Dto.Adx.Data.Span span)
        {
            lock (_dataLock)
            {
                // A span with a null SpanId is keyed as the empty string, so only the first such
                // span is kept. The check also drops a span that arrives both live and from
                // storage, since both paths run for the same trace.
                if (!_spanIds.Add(span.SpanId ?? string.Empty))
                    return;

                _spans.Add(span);
            }
            // Published after the lock is released, so subscribers run without the lock held.
            _spanAdded.OnNext(span);
        }

        private void AddLog(IF.APM.Dto.Adx.Data.Log log)
        {
            lock (_dataLock)
            {
                // Logs have no id check; every call appends.
                _logs.Add(log);
            }
            _logAdded.OnNext(log);
        }
    }
}
