/*
 * Forwards each span and log the receiver publishes into add-buffers taken from the storage
 * provider. OnEnable fetches both buffers before subscribing, so a handler never runs against an
 * unset buffer. OnDisable disposes both subscriptions and clears them, so a later enable
 * subscribes afresh. The public write methods use the same buffers as the subscription handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Dto.Adx.Data;
using IF.Storage.Abstractions;
using IF.Threading.Reactive.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;

namespace IF.Unity.Diagnostics.Scripts
{
    public class DiagnosticsStorageWriterControl : StrictMonoBehaviour
    {
        public TemporaryStorageProviderControl StorageProvider;
        public DiagnosticsReceiverControl Receiver;

        private IRepositoryAddBuffer<Span> _traceBuffer;
        private IRepositoryAddBuffer<Log> _logBuffer;

        private IDisposable _traceSubscription;
        private IDisposable _logSubscription;

        protected override void OnEnable()
        {
            base.OnEnable();

            UnityEngine.Debug.Log(
                $"[StorageWriter] Using storage provider instance: {StorageProvider.GetInstanceID()}");

            // The buffers are taken before the subscriptions below because the handlers write to
            // them as soon as messages arrive.
            _traceBuffer = StorageProvider.GetBuffer<Span>();
            _logBuffer = StorageProvider.GetBuffer<Log>();

            _traceSubscription = Receiver.SpanReceived.SubscribeAsync(OnSpanReceivedAsync);
            _logSubscription = Receiver.LogReceived.SubscribeAsync(OnLogReceivedAsync);
        }

        protected override void OnDisable()
        {
            // Disposing ends delivery to the handlers, and clearing the field makes a repeated
            // disable a no-op through the null-conditional.
            _traceSubscription?.Dispose();
            _traceSubscription = null;

            _logSubscription?.Dispose();
            _logSubscription = null;

            base.OnDisable();
        }

#pragma warning disable RCS1046 // ObservableExtensions delegates take a cancellationToken (Func<T, CancellationToken, Task>)
        /// <summary>
        /// Passes the subscription's token unchanged to the buffer write.
        /// </summary>
        private Task OnSpanReceivedAsync(Span message, CancellationToken cancellationToken)
#pragma warning restore RCS1046
        {
            return WriteSpanAsync(message, cancellationToken);
        }

#pragma warning disable RCS1046 // ObservableExtensions delegates take a cancellationToken (Func<T, CancellationToken, Task>)
        private Task OnLogReceivedAsync(Log message, CancellationToken cancellationToken)
#pragma warning restore RCS1046
        {
            return WriteLogAsync(message, cancellationToken);
        }
        
        /// <summary>
        /// Other code can call this directly as well as through the subscription, but only after
        /// OnEnable has run, because the buffer is set only there.
        /// </summary>
        public Task WriteSpanAsync(Span message, CancellationToken cancellationToken = default)
        {
            return _traceBuffer.AddAsync(message, cancellationToken);
        }
        
        public Task WriteLogAsync(Log message, CancellationToken cancellationToken = default)
        {
            return _logBuffer.AddAsync(message, cancellationToken);
        }
    }
}
