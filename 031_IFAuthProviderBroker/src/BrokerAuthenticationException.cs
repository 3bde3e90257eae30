using System;

namespace IF.Auth.Provider.Broker;

/// <summary>
/// Base for broker sign-in failures: a reply that did NOT resolve to a usable token (an OIDC Core section 3.1.2.6
/// error redirect, an IdP error, or an invalid token).
/// </summary>
public class BrokerAuthenticationException : Exception
{
  /// <summary>Stable error code, such as an OAuth error from the IdP's error redirect.</summary>
  public string Error { get; }

  /// <summary>The IdP's human-readable description, used as the inner reason.</summary>
  public string ErrorDescription { get; }

  /// <summary>
  /// The message is the bare code when there is no description, else "code: description", for
  /// example "access_denied: user cancelled".
  /// </summary>
  public BrokerAuthenticationException(
    string error, string errorDescription = null, Exception innerException = null)
    : base(errorDescription == null ? error : $"{error}: {errorDescription}", innerException)
  {
    // Error keeps the bare code so callers can branch on it without parsing the message.
    this.Error = error;
    this.ErrorDescription = errorDescription;
  }
}

/// <summary>
/// The IdP answered with <c>error=interaction_required</c> (OIDC Core section 3.1.2.6), so the host must ask the user
/// to sign in again.
/// </summary>
public sealed class InteractionRequiredException : BrokerAuthenticationException
{
  /// <summary>The IdP's <c>error_description</c>, used as the inner reason.</summary>
  public InteractionRequiredException(string reason, Exception innerException = null)
    : base("interaction_required", reason, innerException)
  {
  }
}
