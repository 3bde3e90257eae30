using System;

namespace IF.APM.Client.Direct
{
    /// <summary>
    /// Thrown when a message's serialized body exceeds the client's configured cap, so it fails at the caller
    /// instead of being sent to the broker.
    /// </summary>
    public class MessageTooLargeException : Exception
    {
        /// <summary>
        /// Size and Limit are in bytes of the body after serialization and any encryption.
        /// </summary>
        public MessageTooLargeException(int size, int limit) : base($"The message body is {size} bytes, over the {limit}-byte cap; it is not sent.")
        {
            Size = size;
            Limit = limit;
        }

        public int Size { get; }

        public int Limit { get; }
    }
}
