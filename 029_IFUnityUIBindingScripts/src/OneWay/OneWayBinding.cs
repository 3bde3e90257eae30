namespace IF.Unity.UI.Binding.Scripts.OneWay
{
    /// <summary>
    /// Base for bindings that only write into an element; Dispose is a no-op unless a subclass
    /// listens to the element.
    /// </summary>
    public abstract class OneWayBinding<TContent, TElement> : IBinding<TContent>
    {
        // The UI component being written to.
        public abstract TElement Target { get; }

        /// <summary>
        /// Attach to the element at runtime (after Instantiate). Subclasses that
        /// listen to the element release it again in Dispose().
        /// </summary>
        public abstract void Bind(TElement element);

        public abstract void Next(TContent content);

        public virtual void Dispose()
        {
        }
    }
}
