using System;
using IF.Unity.Engine.Scripts;

namespace IF.Unity.APM.API.Scripts
{
    /// <summary>
    /// Holds the subordinate assistant's own provider-issued delegated credential for the session
    /// — apart from the interactive user's token — so an assistant-performed call goes out as the
    /// assistant rather than as the user.
    ///
    /// Register it as a child in the authentication object graph, so it is found on the shared
    /// parent and present with the other API-client controls. Minting is driven by
    /// <c>AssistantCredentialService</c> once the user has authenticated; any failure there leaves
    /// the credential clear, which always falls back to the user's token.
    /// </summary>
    public class AssistantCredentialControl : StrictMonoBehaviour
    {
        /// <summary>
        /// One credential per control, held for the life of the component.
        /// </summary>
        readonly AssistantCredential _credential = new AssistantCredential();

        /// <summary>True while no credential is held (never minted, cleared, or expired).</summary>
        public bool IsUnminted => !_credential.IsUsableAt(DateTimeOffset.UtcNow);

        /// <summary>
        /// Throws ArgumentException for a null or blank token and then leaves any earlier
        /// credential in place.
        /// </summary>
        public void Mint(string accessToken, DateTimeOffset expiresAt) => _credential.Mint(accessToken, expiresAt);

        public void Clear() => _credential.Clear();

        /// <summary>
        /// The token an assistant-performed call should go out with now — the assistant's own
        /// credential while usable, otherwise the supplied user token (still attributed to the
        /// user rather than failing, e.g. until the account grants consent).
        /// </summary>
        public AssistantToken Resolve(string userAccessToken) => _credential.ResolveAt(DateTimeOffset.UtcNow, userAccessToken);
    }
}
