using System;
using System.Threading.Tasks;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// At most one open() in flight per bridge.
    ///
    /// A second caller joins the open already underway rather than starting
    /// one. Released once the webview has been retired, so the next send
    /// after a close opens a fresh webview.
    /// </summary>
    public sealed class SingleOpen
    {
        private Task? _running;

        /// Runs open once, shared by every caller until the next Release.
        public Task Join(Func<Task> open)
        {
            // Only an unfinished task is shared; once it has completed, faulted or been cancelled,
            // the next Join starts a fresh open.
            if (_running != null && !_running.IsCompleted) return _running;
            // open runs on the calling thread up to its first await, and this class takes no lock,
            // so Join must be called from one thread only.
            _running = open();
            return _running;
        }

        /// Called when the webview goes away, so the next open starts fresh.
        public void Release() => _running = null;
    }
}
