using System;

namespace IF.APM.Inference
{
    /// <summary>
    /// When one call edge was first observed.
    /// </summary>
    public sealed class EdgeFirstObserved
    {
        /// <summary>
        /// Creates an edge-first-observed value.
        /// </summary>
        /// <param name="caller">The calling side's identity key.</param>
        /// <param name="callee">The answering side's identity key.</param>
        /// <param name="firstObserved">When the edge was first observed.</param>
        public EdgeFirstObserved(string caller, string callee, DateTimeOffset firstObserved)
        {
            // Both ends are required; whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(caller))
            {
                throw new ArgumentException("A caller is required.", nameof(caller));
            }

            if (string.IsNullOrWhiteSpace(callee))
            {
                throw new ArgumentException("A callee is required.", nameof(callee));
            }

            Caller = caller;
            Callee = callee;
            FirstObserved = firstObserved;
        }

        /// <summary>
        /// The calling side's identity key.
        /// </summary>
        public string Caller { get; }

        /// <summary>
        /// The answering side's identity key.
        /// </summary>
        public string Callee { get; }

        /// <summary>
        /// When the edge was first observed.
        /// </summary>
        public DateTimeOffset FirstObserved { get; }
    }
}
