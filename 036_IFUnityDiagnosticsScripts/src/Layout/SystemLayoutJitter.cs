/*
 * Uniform random values in [0, 1) from one shared Random, locked because Random isn't thread-safe.
 */
using System;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public sealed class SystemLayoutJitter : ILayoutJitter
    {
        private readonly Random _random = new Random();
        private readonly object _gate = new object();

        public double NextUnit()
        {
            lock (_gate) return _random.NextDouble();
        }
    }
}
