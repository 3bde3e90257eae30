using System;

namespace IF.APM.Client.Direct
{
    /// <summary>
    /// Thrown to the caller of <see cref="HighSpeedDiagnosticClient.SendAsync"/> when the broker
    /// refuses a message: a basic.nack, or the channel closing before the message was confirmed.
    /// </summary>
    public class PublisherConfirmException : Exception
    {
        /// <summary>
        /// Only raised by the confirm path; without PublisherConfirms callers never see it.
        /// </summary>
        public PublisherConfirmException(string message) : base(message)
        {
        }
    }
}
