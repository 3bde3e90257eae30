using System;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Is the page loaded yet, or has it gone on for too long. A bridge
    /// waits on this before sending, and gives up once the patience
    /// has run out.
    /// </summary>
    public sealed class PageGate
    {
        /// How long to wait for a page to load.
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        private double? _loadStartedAt;

        /// True while a page has loaded and can receive events.
        public bool IsOpen { get; private set; }

        /// True once the patience ran out without a page loading.
        public bool GaveUpWaiting { get; private set; }

        public void LoadStarted(double now)
        {
            // Starting a load resets both flags, so a page from an earlier load never counts as
            // open for the new one.
            _loadStartedAt = now;
            IsOpen = false;
            GaveUpWaiting = false;
        }

        /// <summary>
        /// Whether queued events may go to the page at <paramref name="now"/>: once it is open, or once
        /// <see cref="Patience"/> has passed since the load started (then it stops waiting).
        /// </summary>
        public bool CanDeliver(double now)
        {
            if (IsOpen || GaveUpWaiting) return true;
            if (_loadStartedAt == null || now - _loadStartedAt.Value < Patience.TotalSeconds) return false;
            GaveUpWaiting = true;
            return true;
        }

        public void PageReady()
        {
            IsOpen = true;
            // A page that loads late clears the give-up state.
            GaveUpWaiting = false;
        }
    }
}
