using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using IF.Auth.Provider.Broker.Discovery;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace IF.Auth.Provider.Broker.Validation;

/// <summary>
/// Identity token validator for the broker: signature against the IdP's own key set, issuer ⇒ the pinned authority,
/// audience ⇒ our ClientId, the nonce we sent, and expiry/not-before checks — all served from the same
/// <see cref="IBrokerKeySource"/> key set.
/// </summary>
internal sealed class JwksIdentityTokenValidator : IIdentityTokenValidator
{
  /// <summary>Error code returned when the signature or its algorithm is rejected.</summary>
  public const string InvalidSignature = "invalid_signature";

  /// <summary>
  /// Asymmetric algorithms only; HS* and "none" are absent so a token signed with a shared secret
  /// cannot pass.
  /// </summary>
  private static readonly string[] AllowedAlgorithms =
    { "RS256", "RS384", "RS512", "PS256", "PS384", "PS512", "ES256", "ES384", "ES512" };

  private readonly IBrokerKeySource _keys;
  private readonly Uri _pinnedIssuer;
  private readonly string _clientId;
  private readonly string _expectedNonce;
  private readonly Func<DateTimeOffset> _utcNow;
  private readonly TimeSpan _clockSkew;

  public JwksIdentityTokenValidator(
    IBrokerKeySource keys,
    Uri pinnedIssuer,
    string clientId,
    string expectedNonce,
    Func<DateTimeOffset> utcNow,
    TimeSpan clockSkew)
  {
    this._keys = keys ?? throw new ArgumentNullException(nameof(keys));
    this._pinnedIssuer = pinnedIssuer ?? throw new ArgumentNullException(nameof(pinnedIssuer));
    this._clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
    // Null is allowed here and disables the nonce check in ValidateAsync.
    this._expectedNonce = expectedNonce;
    this._utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    // Skew is taken as given; it widens both the expiry and not-before windows.
    this._clockSkew = clockSkew;
  }

  public async Task<IdentityTokenValidationResult> ValidateAsync(
    string identityToken, OidcClientOptions options, CancellationToken cancellationToken = default)
  {
    // The first attempt uses cached keys so a normal sign-in makes no extra key-set request.
    var result = await this.ValidateWithKeysAsync(identityToken, forceKeyRefresh: false, cancellationToken)
      .ConfigureAwait(false);

    // No matching key in the cached set (e.g. after key rotation) — refetch the key set once and retry.
    if (result.Exception is SecurityTokenSignatureKeyNotFoundException)
      result = await this.ValidateWithKeysAsync(identityToken, forceKeyRefresh: true, cancellationToken)
        .ConfigureAwait(false);

    // Failures from the retry replace the first result, so only the final outcome is reported.
    if (!result.IsValid)
      return Error(Describe(result.Exception));

    // The cast holds because JsonWebTokenHandler yields a JsonWebToken on success.
    var token = (JsonWebToken)result.SecurityToken;
    var now = this._utcNow();

    // Lifetime validation is off in the token validation parameters, so expiry is checked here against the
    // configured clock and skew.
    if (!token.TryGetPayloadValue<long>(JwtRegisteredClaimNames.Exp, out var exp))
      return Error("invalid_token: the ID token has no expiry.");
    // With 5 minutes skew, a token whose exp is 10:00 is still accepted until 10:05 by the
    // configured clock.
    if (DateTimeOffset.FromUnixTimeSeconds(exp).Add(this._clockSkew) < now)
      return Error("invalid_token: the ID token has expired.");

    // A token that is not yet valid is rejected at the same skew.
    if (token.TryGetPayloadValue<long>(JwtRegisteredClaimNames.Nbf, out var nbf) &&
        DateTimeOffset.FromUnixTimeSeconds(nbf).Subtract(this._clockSkew) > now)
      return Error("invalid_token: the ID token is not valid yet.");

    // Without an expected nonce (expectedNonce == null) the nonce is not checked.
    if (this._expectedNonce != null)
    {
      // A missing nonce leaves null, which never equals a non-null expected nonce, so it is
      // rejected.
      token.TryGetPayloadValue<string>(JwtRegisteredClaimNames.Nonce, out var nonce);
      if (!string.Equals(nonce, this._expectedNonce, StringComparison.Ordinal))
        return Error("invalid_nonce: the ID token's nonce does not match the sign-in request.");
    }

    // Only reached after signature, issuer, audience, lifetime and nonce all pass.
    return new IdentityTokenValidationResult
    {
      User = new ClaimsPrincipal(result.ClaimsIdentity),
      SignatureAlgorithm = token.Alg,
    };
  }

  private async Task<TokenValidationResult> ValidateWithKeysAsync(
    string identityToken, bool forceKeyRefresh, CancellationToken cancellationToken)
  {
    // Only asymmetric keys count for verification; a symmetric key from the set could be used to accept a forged
    // HMAC-signed token.
    var keys = await this._keys.GetSigningKeysAsync(forceKeyRefresh, cancellationToken).ConfigureAwait(false);
    // Issuer and audience are enforced by the handler; lifetime is left to the caller so the
    // injected clock is used.
    var parameters = new TokenValidationParameters
    {
      // The configured authority is the trust anchor; both spellings (with and without a trailing slash) are accepted.
      ValidIssuers = new[] { this._pinnedIssuer.AbsoluteUri, BrokerIssuer.Normalize(this._pinnedIssuer.AbsoluteUri), this._pinnedIssuer.AbsoluteUri.TrimEnd('/') + "/" },
      ValidateIssuer = true,
      ValidAudience = this._clientId,
      ValidateAudience = true,
      IssuerSigningKeys = keys.Where(k => k is not SymmetricSecurityKey).ToList(),
      ValidateIssuerSigningKey = true,
      RequireSignedTokens = true,
      // Asymmetric allowlist: "none" and the symmetric algorithms are refused.
      ValidAlgorithms = AllowedAlgorithms,
      // Expiry and not-before are checked by the caller against the configured clock and skew.
      ValidateLifetime = false,
      RequireExpirationTime = true,
      NameClaimType = "name",
      RoleClaimType = "role",
      // Try every key in the set until one verifies the signature.
      TryAllIssuerSigningKeys = true,
    };

    // Inbound claim mapping is off so claim names like "name" and "role" stay as issued and match
    // the claim types set above.
    var result = await new JsonWebTokenHandler { MapInboundClaims = false }
      .ValidateTokenAsync(identityToken, parameters)
      .ConfigureAwait(false);
    return result;
  }

  // Maps the validation exception to the error code reported to the caller.
  private static string Describe(Exception exception)
  {
    // Signature and algorithm rejections share one stable code so callers need not tell them
    // apart.
    if (exception is SecurityTokenInvalidSignatureException || exception is SecurityTokenInvalidAlgorithmException)
      return InvalidSignature;
    if (exception is SecurityTokenInvalidIssuerException)
      return "invalid_token: wrong issuer.";
    if (exception is SecurityTokenInvalidAudienceException)
      return "invalid_token: wrong audience.";
    // Other failures carry only the exception type name, not its message, in the error text.
    return exception == null ? "invalid_token" : $"invalid_token: {exception.GetType().Name}";
  }

  private static IdentityTokenValidationResult Error(string error) => new() { Error = error };
}
