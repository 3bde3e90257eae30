using System;

namespace IF.Auth.Provider.Broker;

/// <summary>
/// The broker could not serve the request because the IdP or a shared resource is unavailable (for example a
/// backchannel failure or a timed-out wait).
/// </summary>
public sealed class BrokerUnavailableException : Exception
{
  /// <summary>Wraps a transient failure as the broker-level signal.</summary>
  public BrokerUnavailableException(string message, Exception innerException = null)
    : base(message, innerException)
  {
  }
}
