using System;

namespace IF.APM.Analytics.Messages
{
    /// <summary>Asks the analytics worker to publish a grid's stored telemetry of a window again, to the given routing key.</summary>
    public class ReplayRequestMessage
    {
        public DateTime TrackedOn { get; set; }
        public DateTime BeginDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public string ReplyToRoutingKey { get; set; }
    }
}
