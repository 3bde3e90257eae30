using System;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IF.Auth.Provider.Broker;

/// <summary>Configuration for the central auth broker client provider.</summary>
public sealed class BrokerClientOptions
{
  /// <summary>Scopes to request, space-delimited as per RFC 6749 section 3.3.</summary>
  public const string DefaultScope = "openid profile offline_access api";

  /// <summary>
  /// The redirect URI when <see cref="RedirectUri"/> is left unset: the RFC 8252 section 7.3 portless loopback, so the
  /// loopback listener supplies the port.
  /// </summary>
  public const string PortlessLoopbackRedirectUri = "http://127.0.0.1/";

  /// <summary>The trust anchor: a configured value, never derived from an unverified token.</summary>
  public Uri Issuer { get; set; }

  /// <summary>The OIDC client ID of the public (native) client.</summary>
  public string ClientId { get; set; } = string.Empty;

  /// <summary>Scopes to request, space-delimited as per RFC 6749 section 3.3.</summary>
  public string Scope { get; set; } = DefaultScope;

  /// <summary>
  /// The redirect URI registered for the client. Defaults to the RFC 8252 section 7.3 portless loopback
  /// (<see cref="PortlessLoopbackRedirectUri"/>); an http redirect URI must target the loopback interface.
  /// </summary>
  public string RedirectUri { get; set; } = PortlessLoopbackRedirectUri;

  /// <summary>Treat a token as effectively expired when its expiry is within this window of now.</summary>
  public TimeSpan RefreshBeforeExpiry { get; set; } = TimeSpan.FromSeconds(60);

  /// <summary>Tolerance applied when validating issued/expiry-time claims.</summary>
  public TimeSpan ClockSkew { get; set; } = TimeSpan.FromMinutes(5);

  /// <summary>Overall timeout for backchannel calls to the identity provider.</summary>
  public TimeSpan BackchannelTimeout { get; set; } = TimeSpan.FromSeconds(30);

  /// <summary>
  /// How long to wait for a token-store slot before failing with a <see cref="BrokerUnavailableException"/>.
  /// </summary>
  /// <remarks>
  /// <c>null</c> (the default) derives it as <c>3 × <see cref="BackchannelTimeout"/>&#160;+&#160;10&#160;s</c>
  /// (1m40s at the default). An explicit value must be positive and fit in an <see cref="int"/> number of
  /// milliseconds (<see cref="BrokerClientOptions.Validate"/>).
  /// </remarks>
  public TimeSpan? TokenStoreLockTimeout { get; set; } = null;

  /// <summary>
  /// The timeout the token-store gate/lock waits use: <see cref="TokenStoreLockTimeout"/> when set, else
  /// <c>3 × <see cref="BackchannelTimeout"/>&#160;+&#160;10&#160;s</c>.
  /// </summary>
  internal TimeSpan EffectiveTokenStoreLockTimeout => this.TokenStoreLockTimeout
    ?? TimeSpan.FromTicks((this.BackchannelTimeout.Ticks * 3) + TimeSpan.FromSeconds(10).Ticks);

  /// <summary>Source of the current time; inject for deterministic tests.</summary>
  public Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

  /// <summary>
  /// Primary message handler for the backchannel HTTP pipeline; null for the library default. Not validated — anyone
  /// wiring a handler owns TLS enforcement.
  /// </summary>
  public HttpMessageHandler BackchannelHandler { get; set; }

  /// <summary>
  /// Logger factory: when set, library diagnostics get loggers from it; null keeps it silent.
  /// </summary>
  public ILoggerFactory LoggerFactory { get; set; }

  /// <summary>
  /// Binds from the host's own <see cref="IConfiguration"/> section; missing keys keep their defaults.
  /// </summary>
  public static BrokerClientOptions FromConfiguration(IConfiguration section)
  {
    // A null section is a caller error, not an empty configuration, so it fails here rather than
    // yielding all defaults.
    if (section == null)
      throw new ArgumentNullException(nameof(section));

    // Start from defaults so blank or missing keys leave Scope and RedirectUri at their preset
    // values.
    var options = new BrokerClientOptions();
    // A present but non-absolute issuer throws UriFormatException here, before Validate runs.
    var issuer = section["Issuer"];
    if (!string.IsNullOrWhiteSpace(issuer))
      options.Issuer = new Uri(issuer, UriKind.Absolute);

    // ClientId has no useful default; a missing key becomes empty so Validate reports it as
    // required.
    options.ClientId = section["ClientId"] ?? string.Empty;
    var scope = section["Scope"];
    if (!string.IsNullOrWhiteSpace(scope))
      options.Scope = scope;

    var redirectUri = section["RedirectUri"];
    if (!string.IsNullOrWhiteSpace(redirectUri))
      options.RedirectUri = redirectUri;

    return options;
  }

  /// <summary>Validates the options, failing fast at startup rather than at first use.</summary>
  public void Validate()
  {
    // The issuer is checked first because it is the trust anchor every later token check relies
    // on.
    BrokerIssuer.Validate(this.Issuer);

    if (string.IsNullOrWhiteSpace(this.ClientId))
      throw new ArgumentException("ClientId is required.", nameof(this.ClientId));
    if (string.IsNullOrWhiteSpace(this.Scope))
      throw new ArgumentException("Scope is required.", nameof(this.Scope));
    // A relative or malformed redirect URI is rejected before its scheme is inspected.
    if (!Uri.TryCreate(this.RedirectUri, UriKind.Absolute, out var redirectUri))
      throw new ArgumentException("RedirectUri must be an absolute URI.", nameof(this.RedirectUri));
    // Only http is tied to loopback; https and custom schemes pass this check unchanged.
    if (redirectUri.Scheme == Uri.UriSchemeHttp && !redirectUri.IsLoopback)
      throw new ArgumentException("An http RedirectUri must be a loopback address (RFC 8252 section 7.3).", nameof(this.RedirectUri));
    // Zero is allowed and means a token is treated as expired only at its actual expiry.
    if (this.RefreshBeforeExpiry < TimeSpan.Zero)
      throw new ArgumentException("RefreshBeforeExpiry cannot be negative.", nameof(this.RefreshBeforeExpiry));
    if (this.TokenStoreLockTimeout.HasValue)
    {
      // The upper bound keeps the value usable as an int millisecond timeout, for example about
      // 24.8 days at most.
      if (this.TokenStoreLockTimeout.Value <= TimeSpan.Zero || this.TokenStoreLockTimeout.Value.TotalMilliseconds > int.MaxValue)
        throw new ArgumentException("TokenStoreLockTimeout must be positive (or null for the default).", nameof(this.TokenStoreLockTimeout));
    }
    // A null clock would only fail later at first use, so it is rejected at startup.
    if (this.UtcNow == null)
      throw new ArgumentException("UtcNow is required.", nameof(this.UtcNow));
  }
}
