using System;
using System.Net.Http;
using IF.Auth.Provider.Broker.Discovery;

namespace IF.Auth.Provider.Broker;

/// <summary>Configures API-key machine authentication against the Identity broker.</summary>
public sealed class ApiKeyClientOptions
{
    /// <summary>The broker's base URI; discovery is derived from its well-known document.</summary>
    public Uri? Issuer { get; set; }

    /// <summary>The client identifier of a confidential client with API-key authentication enabled.</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>The API key secret, shown only once when the key was created.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>An optional, space-delimited scope restriction applied to every exchange.</summary>
    public string? Scope { get; set; }

    /// <summary>Replaces a cached token this soon before it expires.</summary>
    public TimeSpan RefreshBeforeExpiry { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Bounds each backchannel request.</summary>
    public TimeSpan BackchannelTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>An optional inner handler for backchannel requests; it is not disposed by the provider.</summary>
    public HttpMessageHandler? BackchannelHandler { get; set; }

    /// <summary>Supplies "now".</summary>
    public Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Checks the options, rejecting malformed values.</summary>
    /// <exception cref="ArgumentException">The options are malformed.</exception>
    public void Validate()
    {
        // Only Issuer is checked by a separate validator; all other checks are inline and throw
        // ArgumentException naming the offending property.
        BrokerIssuer.Validate(Issuer);
        // Whitespace-only ClientId and ApiKey are rejected as well as empty ones.
        if (string.IsNullOrWhiteSpace(ClientId))
        {
            throw new ArgumentException("ClientId is required.", nameof(ClientId));
        }
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            throw new ArgumentException("ApiKey is required.", nameof(ApiKey));
        }
        // Zero is allowed and means a token is reused until its exact expiry; a negative value
        // would keep serving tokens after they expire.
        if (RefreshBeforeExpiry < TimeSpan.Zero)
        {
            throw new ArgumentException("RefreshBeforeExpiry cannot be negative.", nameof(RefreshBeforeExpiry));
        }
        // A null clock would fail on first use, so it is rejected up front.
        if (UtcNow is null)
        {
            throw new ArgumentException("UtcNow is required.", nameof(UtcNow));
        }
    }

    /// <summary>Redacts the API key so the options can be logged safely.</summary>
    public override string ToString() =>
        $"ApiKeyClientOptions(Issuer={Issuer}, ClientId={ClientId}, ApiKey={(string.IsNullOrEmpty(ApiKey) ? "<none>" : "<redacted>")})";
}
