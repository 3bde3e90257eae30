using System;
using System.Net.Http;
using IF.APM.App.Http.Api.Client;
using IF.Api.Http.Abstractions;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using Object = System.Object;

namespace IF.Unity.APM.API.Scripts
{
    /// <summary>
    /// Hands out API clients built fresh per call, each over a long-lived HttpClient shared by
    /// client type, so a caller may discard the client it receives without closing the underlying
    /// connection.
    /// </summary>
    public class ApiClientProviderControl : StrictMonoBehaviour
    {
        /// <summary>
        /// These four are resolved in OnEnable; until then they are null, and every client getter
        /// throws because CloudDetails cannot be read.
        /// </summary>
        private TokenStorageControl _storage;
        private TokenManagerControl _tokenManager;
        private ResourceAffinityProviderControl _resourceAffinity;
        private AssistantCredentialControl _assistantCredential;

        // A specific HttpClients must remain the same instance for the lifetime of the application
        // https://developercommunity.visualstudio.com/content/problem/384853/systemnethttphttpclient-behaves-incorrectly-when.html
        // https://docs.microsoft.com/en-us/aspnet/core/fundamentals/http-requests#httpclient-lifetimes
        // https://www.aspnetmonsters.com/2016/08/2016_08_08-httpclientwrong/
        readonly Lazy<HttpClient> _httpClientApm = new Lazy<HttpClient>(() => new HttpClient());
        /// <summary>
        /// Each client type has its own lazily created HttpClient, created on first use of that
        /// getter and never disposed here.
        /// </summary>
        readonly Lazy<HttpClient> _httpClientGeneral = new Lazy<HttpClient>(() => new HttpClient());
        readonly Lazy<HttpClient> _httpClientPreferences = new Lazy<HttpClient>(() => new HttpClient());
        readonly Lazy<HttpClient> _httpClientAssistant = new Lazy<HttpClient>(() => new HttpClient());
        readonly Lazy<HttpClient> _httpClientSecurity = new Lazy<HttpClient>(() => new HttpClient());
        /// <summary>
        /// The assistant-authenticated clients keep HttpClients apart from the user-authenticated
        /// ones, so a user-token client and an assistant-token client never share an instance.
        /// </summary>
        readonly Lazy<HttpClient> _httpClientApmForAssistant = new Lazy<HttpClient>(() => new HttpClient());
        readonly Lazy<HttpClient> _httpClientGeneralForAssistant = new Lazy<HttpClient>(() => new HttpClient());

        public TokenManagerControl TokenManagerControl => _tokenManager;
        public ResourceAffinityProviderControl ResourceAffinityProvider => _resourceAffinity;
        public AssistantCredentialControl AssistantCredential => _assistantCredential;

        /// <summary>
        /// Both parts must hold: a cloud provider has been selected and the stored token is valid;
        /// a missing storage or token manager counts as no valid token.
        /// </summary>
        public bool HasValidToken()
        {
            if (_tokenManager?.CloudDetails != null)
            {
                return _storage?.IsValid ?? false;
            }

            return false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Each lookup passes true to GetSingleInstanceComponent, and it runs on every enable,
            // so re-enabling picks up a replaced component.
            _storage = this.GetSingleInstanceComponent<TokenStorageControl>(true);
            _tokenManager = this.GetSingleInstanceComponent<TokenManagerControl>(true);
            _resourceAffinity = this.GetSingleInstanceComponent<ResourceAffinityProviderControl>(true);
            _assistantCredential = this.GetSingleInstanceComponent<AssistantCredentialControl>(true);
        }

        /// <summary>
        /// BaseUrl is read from CloudDetails at the moment of creation, so a client built after
        /// switching provider points at the new ApiUrl.
        /// </summary>
        ApiClientConfiguration CreateConfig(string accessToken)
            => new ApiClientConfiguration()
            {
                BaseUrl = TokenManagerControl.CloudDetails?.ApiUrl,
                AccessToken = accessToken
            };

        /// <summary>
        /// The token is read anew on each call, so each client gets the current stored access token
        /// rather than one captured earlier.
        /// </summary>
        ApiClientConfiguration GetLatestConfiguration()
        {
            if (_tokenManager?.CloudDetails == null)
            {
                throw new InvalidOperationException("Cannot create API client before authentication. No cloud provider selected.");
            }

            return CreateConfig(_storage.AccessToken);
        }

        // The configuration carrying the subordinate assistant's own delegated token, so its
        // access is attributed to the assistant rather than the user. Falls back to the user's
        // token while the assistant's has not yet been minted — the assistant then simply waits
        // on the account's consent rather than being wrongly denied.
        ApiClientConfiguration GetAssistantConfiguration()
        {
            if (_tokenManager?.CloudDetails == null)
            {
                throw new InvalidOperationException("Cannot create API client before authentication. No cloud provider selected.");
            }

            // Without an AssistantCredentialControl, assistant calls go out with the user's token,
            // just as they do for an unminted or near-expiry credential.
            string accessToken = _assistantCredential != null
                ? _assistantCredential.Resolve(_storage.AccessToken).AccessToken
                : _storage.AccessToken;

            return CreateConfig(accessToken);
        }

        public IAPMClient GetApmClient() => new APMClient(GetLatestConfiguration(), _httpClientApm.Value);
        public IGeneralClient GetGeneralClient() => new GeneralClient(GetLatestConfiguration(), _httpClientGeneral.Value);
        /// <summary>
        /// Each call returns a new client object over the same shared HttpClient, so building one
        /// per request is cheap.
        /// </summary>
        public IPreferencesClient GetPreferencesClient() => new PreferencesClient(GetLatestConfiguration(), _httpClientPreferences.Value);

        /// <summary>
        /// The assistant client, authenticated with the interactive user's token.
        /// </summary>
        public IAssistantClient GetAssistantClient() => new AssistantClient(GetLatestConfiguration(), _httpClientAssistant.Value);

        /// <summary>
        /// The auth management client — e.g. mint a subordinate assistant's delegated token. It
        /// does not route through the resource service: requesting a token is the one call made
        /// as the interactive user before an assistant holds a token of its own.
        /// </summary>
        public ISecurityClient GetSecurityClient() => new SecurityClient(GetLatestConfiguration(), _httpClientSecurity.Value);

        /// <summary>
        /// APM collaboration client authenticated as the assistant's own credential. Use this for
        /// any endpoint Atlas enforces as <c>[Authorize(Policy=AssistantOnly)]</c>
        /// (e.g. <c>acceptBroadcast</c> / <c>endorse</c>): a user-token call reads as the wrong
        /// principal type and fails as an unauthorized user. Transparently falls back to the
        /// user's token while the assistant credential has not yet been minted.
        /// </summary>
        public IAPMClient GetApmClientForAssistant() => new APMClient(GetAssistantConfiguration(), _httpClientApmForAssistant.Value);

        /// <summary>
        /// General collaboration-item client authenticated as the assistant's own credential.
        /// Use this for assistant-driven writes the platform audits per actor —
        /// <c>softwareassociated</c> / <c>pullrequestauthored</c> — where a user-token call would
        /// be persisted under the user's appid and the assistant's support count would not move.
        /// Transparently falls back to the user's token while the assistant credential has not
        /// yet been minted.
        /// </summary>
        public IGeneralClient GetGeneralClientForAssistant() => new GeneralClient(GetAssistantConfiguration(), _httpClientGeneralForAssistant.Value);

        /// <summary>
        /// General collaboration-item client authenticated with a caller-supplied access token.
        /// Used to create a subordinate assistant's own profile under its newly minted
        /// credential, so the platform attributes the created profile to the assistant rather
        /// than to the interactive user who mints it.
        /// </summary>
        public IGeneralClient CreateGeneralClientWithToken(string accessToken) => new GeneralClient(CreateConfig(accessToken), new HttpClient());

        /// <summary>
        /// This always returns true; it never checks connectivity.
        /// </summary>
        public bool IsOnline()
        {
            return true;
        }
    }
}
