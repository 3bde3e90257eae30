using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// Answers "does this agreement still need accepting?" and records it
    /// when somebody accepts.
    ///
    /// An agreement counts as accepted only when a complete stored record
    /// names the same document at exactly its current version. A record
    /// for another document, or for an earlier version of this one, does
    /// not count. Older records stay in the store; they were true of the
    /// version they named.
    ///
    /// Every acceptance is handed to the store and to each additional
    /// sink. A failing sink does not stop the others; its exception is
    /// reported in the outcome.
    /// </summary>
    public class EulaAcceptanceGate
    {
        private readonly IEulaAcceptanceStore _store;
        private readonly IReadOnlyList<IEulaAcceptanceSink> _sinks;
        private readonly Func<DateTime> _utcNow;

        public EulaAcceptanceGate(
            IEulaAcceptanceStore store,
            IEnumerable<IEulaAcceptanceSink> additionalSinks = null,
            Func<DateTime> utcNow = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // The store is always the first sink, so it is written before any additional sink;
            // nulls among the additional sinks are dropped rather than called.
            _sinks = new[] { store }
                .Concat(additionalSinks ?? Enumerable.Empty<IEulaAcceptanceSink>())
                .Where(s => s != null)
                .ToList();
            // Injectable clock so a test can fix the acceptance time; defaults to the system UTC
            // clock.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public bool RequiresAcceptance(EulaDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            IReadOnlyList<EulaAcceptanceRecord> records = _store.Load();
            // An empty store means acceptance is required. Only a complete record for this
            // document at exactly this version satisfies it.
            return !records.Any(r => r.Accepts(document));
        }

        public EulaAcceptanceOutcome Accept(EulaDocument document, EulaUser user)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (user == null) throw new ArgumentNullException(nameof(user));

            var record = new EulaAcceptanceRecord
            {
                User = user.Name,
                UserSource = user.Source,
                Machine = user.Machine,
                DocumentId = document.DocumentId,
                Version = document.Version,
                AcceptedAtUtc = DateTime.SpecifyKind(_utcNow(), DateTimeKind.Utc)
            };

            // Every sink is tried even after one throws, so a broken extra sink cannot stop the
            // store from recording, and the reverse.
            var failures = new List<Exception>();
            foreach (IEulaAcceptanceSink sink in _sinks)
            {
                try
                {
                    sink.Record(record);
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
            }

            // The record is returned even when every sink failed; callers check IsFullyRecorded
            // rather than assume it was stored.
            return new EulaAcceptanceOutcome(record, failures);
        }
    }
}
