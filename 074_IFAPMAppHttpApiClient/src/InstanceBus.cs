using System.Collections.Generic;

namespace IF.APM.App.Http.Api.Client
{
    /// <summary>Where the instance's telemetry bus is reached: the tunnelling proxy, the exchange, and the message keys.</summary>
    public class InstanceBusViewModel
    {
        public string ProxyUrl { get; set; }
        public string Exchange { get; set; }
        public string RoutingKeyPrefix { get; set; }
        public BusEncryptionViewModel Encryption { get; set; }
    }

    public class BusEncryptionViewModel
    {
        /// <summary>Base64 keys.</summary>
        public ICollection<string> SymmetricKeys { get; set; }
        public int? KeyVersion { get; set; }
    }
}
