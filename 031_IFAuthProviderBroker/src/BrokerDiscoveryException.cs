using System;

namespace IF.Auth.Provider.Broker;

/// <summary>
/// Discovery could not be satisfied — the IdP is unreachable or its discovery document failed validation.
/// </summary>
public sealed class BrokerDiscoveryException : Exception
{
  /// <summary>Wraps the underlying backchannel/validation failure with a descriptive message.</summary>
  public BrokerDiscoveryException(string message, Exception innerException = null) : base(message, innerException)
  {
  }
}
