using System;

namespace IF.APM.Client.Abstractions
{
    /// <summary>A delivery that fails the same way on every attempt, so it is refused rather than retried.</summary>
    public class PoisonMessageException : Exception
    {
        public PoisonMessageException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
