/*
 * Supplies the client's reply routing key, paces retries of a queue operation, and carries the
 * outcome of a layout open. ClientReplyKeyProvider leaves key binding to a SessionReplyRoutingKey
 * and passes it the injected binder's BindAsync as the bind step. QueueRetryBackoff is driven by
 * the caller, who checks CanAttempt and then reports Failed or Succeeded on the same millisecond
 * clock.
 */
namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public sealed class ClientReplyKeyProvider : IReplyKeyProvider
    {
        private readonly ILayoutQueueBinder _binder;
        private readonly SessionReplyRoutingKey _key = new(IF.APM.Layout.Messages.LayoutRequestMessage.NewReplyToRoutingKey);

        public ClientReplyKeyProvider(ILayoutQueueBinder binder)
        {
            _binder = binder ?? throw new System.ArgumentNullException(nameof(binder));
        }

        public System.Threading.Tasks.Task<string> AcquireAsync(System.Threading.CancellationToken cancellationToken) =>
            _key.EnsureBoundAsync(_binder.BindAsync, cancellationToken);
    }
    public sealed class QueueRetryBackoff
    {
        private long _delayMs = 2000L;
        public long NextAttemptMs { get; private set; }
        public int Failures { get; private set; }

        public bool CanAttempt(long nowMs) => nowMs >= NextAttemptMs;

        /// <summary>
        /// Schedules the next try from the current delay and then doubles that delay, capped at
        /// 30000. Successive failures therefore wait 2000, 4000, 8000, 16000 and then 30000 ms
        /// each.
        /// </summary>
        public void Failed(long nowMs)
        {
            Failures++;
            NextAttemptMs = nowMs + _delayMs;
            _delayMs = System.Math.Min(_delayMs * 2L, 30000L);
        }

        public void Succeeded()
        {
            Failures = 0;
            NextAttemptMs = 0L;
            _delayMs = 2000L;
        }
    }
    public readonly struct LayoutOpenResult<T>
    {
        public LayoutOpenResult(LayoutOpenOutcome outcome, T value, string failureType)
        {
            Outcome = outcome;
            Value = value;
            FailureType = failureType;
        }

        public LayoutOpenOutcome Outcome { get; }
        public T Value { get; }
        public string FailureType { get; }
    }
}
