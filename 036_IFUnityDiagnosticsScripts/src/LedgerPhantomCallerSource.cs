using System;
using System.Collections.Generic;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// Reads a phantom's callers from a <see cref="CallerLedger"/>, merged across the feeders
    /// the phantom is known to have.
    /// </summary>
    public sealed class LedgerPhantomCallerSource : IPhantomCallerSource
    {
        private readonly CallerLedger _ledger;
        private readonly Func<string, IReadOnlyList<string>> _feedersOf;

        public LedgerPhantomCallerSource(CallerLedger ledger, Func<string, IReadOnlyList<string>> feedersOf)
        {
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            _feedersOf = feedersOf ?? throw new ArgumentNullException(nameof(feedersOf));
        }

        public PhantomCallers Read(string phantomKey)
        {
            // The source tells "phantom unknown" (null feeders) apart from "known with no data",
            // which goes to the ledger.
            var feeders = phantomKey == null ? null : _feedersOf(phantomKey);
            if (feeders != null)
                return _ledger.Read(feeders);

            // False marks the phantom as unknown, with empty lists and no watched time.
            return new PhantomCallers(false, null, null, 0, TimeSpan.Zero);
        }
    }
}
