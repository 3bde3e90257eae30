namespace IF.Unity.Assistant.Scripts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///     A single-file queue of tool approval requests.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         One modal is shown, so a request that arrives while another is being answered has to wait rather than take
    ///         over its text.  The queue is plain C# so that wait - and the rule that a request closed without an answer
    ///         is a refusal rather than something still outstanding - can be tested without the Unity dialog around it.
    ///     </para>
    /// </remarks>
    public sealed class ToolApprovalQueue
    {
        /// <summary>
        ///     The requests waiting, in the order they arrived.  The first is the one shown.
        /// </summary>
        private readonly LinkedList<Pending>
            _pending = new LinkedList<Pending>();

        private long _nextId;

        /// <summary>
        ///     Gets the id of the request shown, or null when nothing is.
        /// </summary>
        public long? CurrentId => this._pending.First?.Value.Id;

        /// <summary>
        ///     Gets the request shown, or null when nothing is.
        /// </summary>
        public ToolApprovalView? Current => this._pending.First?.Value.View;

        /// <summary>
        ///     Gets how many requests are waiting behind the one shown.
        /// </summary>
        public int Waiting => Math.Max(0, this._pending.Count - 1);

        /// <summary>
        ///     Adds a request.
        /// </summary>
        /// <param name="view">What to say about it.</param>
        /// <param name="answer">Receives whether it was allowed.  Called exactly once.</param>
        /// <returns>An id for it.</returns>
        public long Enqueue(ToolApprovalView view, Action<bool> answer)
        {
            if (view is null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            if (answer is null)
            {
                throw new ArgumentNullException(nameof(answer));
            }

            // Pre-increment, so the first id is 1 and ids only grow; an old id can never match a
            // later request.
            var id = ++this._nextId;
            this._pending.AddLast(new Pending {Id = id, View = view, Answer = answer});
            return id;
        }

        /// <summary>
        ///     Reports a decision for the request shown, and moves to the next.
        /// </summary>
        /// <remarks>
        ///     Does nothing if the id is not the one shown: a decision about a request that has already gone away must not
        ///     be handed to whichever one is up now.
        /// </remarks>
        /// <param name="id">The request it was made about.</param>
        /// <param name="allow">Whether the tool may run.</param>
        /// <returns>False when <paramref name="id" /> is not the request shown.</returns>
        public bool Decide(long id, bool allow)
        {
            var front = this._pending.First;
            if (front is null || front.Value.Id != id)
            {
                return false;
            }

            // Allowed only if the view can be approved, so a request that could not be read in full is still
            // refused even if the allow button was somehow pressed.
            this._pending.RemoveFirst();
            front.Value.Answer(allow && front.Value.View.CanApprove);
            return true;
        }

        /// <summary>
        ///     Refuses every request still waiting, each exactly once.
        /// </summary>
        public void DenyAll()
        {
            while (this._pending.First is { } front)
            {
                // Each request is unlinked before its answer runs, so a request added by an answer
                // is refused too and none gets two answers.
                this._pending.RemoveFirst();
                front.Value.Answer(false);
            }
        }

        /// <summary>
        ///     A request and what it was asking.
        /// </summary>
        private sealed class Pending
        {
            /// <summary>
            ///     The answer handed back once.
            /// </summary>
            public Action<bool> Answer;

            /// <summary>
            ///     Its id.
            /// </summary>
            public long Id;

            /// <summary>
            ///     What to say about it.
            /// </summary>
            public ToolApprovalView View;
        }
    }
}
