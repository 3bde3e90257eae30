using System;

namespace IF.Auth.Provider.Broker;

/// <summary>Validates a pinned central auth issuer URI.</summary>
internal static class BrokerIssuer
{
  /// <summary>
  /// Validates the IdP issuer — the trust anchor pinned in <see cref="BrokerClientOptions.Issuer"/>: an absolute URI
  /// with no query or fragment, over <c>https</c>, or over <c>http</c> only when it targets the loopback interface
  /// (local development).
  /// </summary>
  public static void Validate(Uri issuer)
  {
    // ArgumentException rather than ArgumentNullException, so every issuer failure surfaces as the
    // same exception type.
    if (issuer == null)
      throw new ArgumentException("Issuer is required.", nameof(issuer));
    if (!issuer.IsAbsoluteUri)
      throw new ArgumentException("Issuer must be an absolute URI.", nameof(issuer));
    if (issuer.Scheme != Uri.UriSchemeHttps &&
        (issuer.Scheme != Uri.UriSchemeHttp || !issuer.IsLoopback))
      throw new ArgumentException("Issuer must use https (http is allowed only on loopback, for local development).", nameof(issuer));
    // The issuer is compared as a plain string, so a query or fragment would make token iss values
    // never match.
    if (!string.IsNullOrEmpty(issuer.Query) || !string.IsNullOrEmpty(issuer.Fragment))
      throw new ArgumentException("Issuer must not carry a query or fragment.", nameof(issuer));
  }

  /// <summary>
  /// Compares a candidate issuer identifier (a token's <c>iss</c> claim or a discovery document's <c>issuer</c>
  /// member) against the pinned issuer, ignoring a trailing slash on either side.
  /// </summary>
  public static bool Matches(Uri pinned, string candidate) =>
    candidate != null &&
    string.Equals(Normalize(pinned.AbsoluteUri), Normalize(candidate), StringComparison.Ordinal);

  /// <summary>Strips any trailing slashes so issuer identifiers can be compared byte-wise.</summary>
  public static string Normalize(string value) => value.TrimEnd('/');
}
