using System;
using IF.Unity.UI.Binding.Scripts.OneWay;

namespace IF.Unity.UI.Binding.Scripts.TwoWay
{
    /// <summary>
    /// A binding that keeps a value in sync in both directions: a value can be pushed
    /// into the element (Next) and the user's edits raised back out via Changed.
    /// </summary>
    public abstract class TwoWayBinding<TContent, TElement> : OneWayBinding<TContent, TElement>
    {
        /// <summary>
        /// Writes a pushed value into the element.
        /// </summary>
        protected abstract void Push(TContent content);

        /// <summary>
        /// Raised when the element's value changes as a result of user interaction -- never
        /// when the binding itself writes a value out via Next.
        /// </summary>
        public event Action<TContent> Changed;

        /// <summary>
        /// True while a pushed value is being written into the element, so the write-back
        /// is not echoed into <see cref="Changed"/>.
        /// </summary>
        protected bool IsPushing { get; private set; }

        // Next pushes a value into the element. Sealed so the guard below cannot be
        // bypassed by an implementation overriding this rather than Push.
        public sealed override void Next(TContent content)
        {
            // IsPushing is read by Raise, so listener callbacks fired synchronously inside Push
            // are swallowed.
            IsPushing = true;
            try
            {
                Push(content);
            }
            finally
            {
                // Reset in finally so an exception in Push cannot leave Changed muted for good.
                IsPushing = false;
            }
        }

        /// <summary>
        /// Run a framework-initiated write -- configuring the element's options or range,
        /// where the setter itself emits change events and UGUI exposes no guaranteed
        /// "suppress events" flag -- without raising Changed. Distinct from push-time
        /// suppression because these writes are not a pushed value.
        /// </summary>
        protected void WithoutEcho(Action write)
        {
            // A null write is ignored rather than throwing.
            if (write == null)
            {
                return;
            }

            // Uses the same flag as Next, so nesting Next inside write would clear it early when
            // the inner call finishes.
            IsPushing = true;
            try
            {
                write();
            }
            finally
            {
                IsPushing = false;
            }
        }

        /// <summary>
        /// Raise <see cref="Changed"/> with a new value. No-ops while a value is being
        /// pushed (write-back) so a programmatic push is never echoed back out.
        /// </summary>
        protected void Raise(TContent content)
        {
            // Only suppresses events raised synchronously during a write; events the element
            // raises later still reach Changed.
            if (IsPushing)
            {
                return;
            }

            Changed?.Invoke(content);
        }

        // Subclasses clear their element's listener with their own typed UnityEvent
        // signature (Toggle vs Slider vs Dropdown vs InputField), so this base cannot
        // unsubscribe generically; each concrete binding removes its own listener from
        // its overridden Bind (re-target) and Dispose (clear).
        public override void Dispose()
        {
            // Drops every external subscriber so a disposed binding raises nothing even if the
            // element still fires.
            Changed = null;
            base.Dispose();
        }
    }
}
