using System;

namespace IF.Unity.APM.API.Scripts
{
    /// <summary>
    /// A subordinate assistant's own provider-issued delegated credential, held apart from the
    /// interactive user's token so an assistant-performed action is attributed to the assistant
    /// rather than the user.
    ///
    /// This is pure — no Unity, platform, or framework dependency — so the lifecycle is
    /// exercisable in isolation: a credential is usable only once minted and only while it is
    /// comfortably ahead of expiry. Anything else must fall back to the user's token rather than
    /// being wrongly denied while the assistant's delegated grant is still settling.
    /// </summary>
    public class AssistantCredential
    {
        /// <summary>
        /// How far ahead of expiry a credential is still considered usable.
        /// </summary>
        public static readonly TimeSpan ExpiryGuard = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Null until Mint succeeds, and again after Clear; whitespace is never stored because Mint
        /// rejects it.
        /// </summary>
        string _accessToken;
        DateTimeOffset _expiresAt;

        /// <summary>True once a credential has been minted.</summary>
        public bool HasToken => !string.IsNullOrWhiteSpace(_accessToken);

        public DateTimeOffset ExpiresAt => _expiresAt;

        /// <summary>
        /// A valid call overwrites any earlier credential outright, with no check that expiresAt
        /// lies in the future; a past expiry yields a held but unusable credential.
        /// </summary>
        public void Mint(string accessToken, DateTimeOffset expiresAt)
        {
            // The guard keeps HasToken true only for a real token, so a blank mint cannot pass as
            // a held credential.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentException("An assistant credential needs an access token.", nameof(accessToken));
            }

            _accessToken = accessToken;
            _expiresAt = expiresAt;
        }

        public void Clear()
        {
            _accessToken = null;
            // After Clear, HasToken is false, so IsUsableAt is false at any time whatever the
            // expiry value.
            _expiresAt = default(DateTimeOffset);
        }

        /// <summary>True while the credential is held far enough ahead of expiry to use.</summary>
        public bool IsUsableAt(DateTimeOffset now) => HasToken && now + ExpiryGuard < _expiresAt;

        /// <summary>
        /// The token an assistant-performed call should go out with: the assistant's own
        /// credential while it is usable, otherwise the interactive user's token so the action is
        /// still attributed (to the interactive user) rather than failing — e.g. until the
        /// account grants the assistant consent.
        /// </summary>
        public AssistantToken ResolveAt(DateTimeOffset now, string userAccessToken)
            => IsUsableAt(now) ? new AssistantToken(_accessToken, true) : new AssistantToken(userAccessToken, false);
    }
}
