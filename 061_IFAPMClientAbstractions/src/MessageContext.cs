namespace IF.APM.Client.Abstractions
{
    /// <summary>One decoded delivery and where it came from.</summary>
    public class MessageContext<T>
    {
        public MessageContext(string consumerTag, ulong deliveryTag, bool redelivered, string routingKey, T message, byte priority)
        {
            ConsumerTag = consumerTag;
            DeliveryTag = deliveryTag;
            Redelivered = redelivered;
            RoutingKey = routingKey;
            Message = message;
            Priority = priority;
        }

        public string ConsumerTag { get; }

        public ulong DeliveryTag { get; }

        public bool Redelivered { get; }

        public string RoutingKey { get; }

        public T Message { get; }

        public byte Priority { get; }

        /// <summary>Null when the delivery carried no headers.</summary>
        public IMessageHeaders Headers { get; set; }

        /// <summary>The delivery's offset when it was read from a stream queue.</summary>
        public long? StreamOffset { get; set; }
    }
}
