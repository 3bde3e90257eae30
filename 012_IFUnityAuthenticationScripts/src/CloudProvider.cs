/*
 * Builds a fixed catalog of two sign-in targets, each pairing a display name, a scheme key and API
 * and app URLs with a factory for an interactive token provider. Callers pick an entry from
 * Clouds, often through the shared Instance, then call CreateTokenProvider with their handler and
 * redirect URI.
 */
using System.Collections.Generic;
using IF.Auth.Abstractions;
using IF.Auth.Provider.EntraId.AuthenticationSchemes;
using IF.Auth.Provider.EntraId.B2C;
using IF.Auth.Provider.EntraId.Common;

namespace IF.Unity.Authentication.Scripts
{
    public class CloudProvider
    {
        /// <summary>
        /// Returns the list itself, so added or removed entries are seen by every holder of this
        /// instance.
        /// </summary>
        public IList<CloudDetails> Clouds => _clouds;
        private readonly List<CloudDetails> _clouds = new List<CloudDetails>();

        public CloudProvider()
        {
            _clouds = new List<CloudDetails>
            {
                new CloudDetails
                {
                    Name = "Microsoft Office 365 / Azure",
                    AuthenticationScheme = "entra-id-common",
                    ApiUrl = "https://api-azure.service.example",
                    AppUrl = "https://azure.service.example",
                    CreateTokenProvider = (handler, redirectUri) =>
                        new InteractiveCommonTokenProvider(
                            "YOUR_COMMON_CLIENT_ID",
                            redirectUri,
                            CommonScheme.Scopes,
                            handler)
                },
                new CloudDetails {
                    Name = "Local and Social Accounts",
                    AuthenticationScheme = "entra-id-b2c",
                    ApiUrl = "https://api-my.service.example",
                    AppUrl = "https://my.service.example",
                    CreateTokenProvider = (handler, redirectUri) =>
                    {
                        // Built inside the factory, so each call makes a new authority whose
                        // client id, authority and scopes feed the provider below.
                        var authAuthority = new B2CAuthAuthorityProvider(
                            "YOUR_B2C_TENANT",
                            "YOUR_B2C_CLIENT_ID",
                            "B2C_1_susi",
                            B2CScheme.Scopes);

                        return new InteractiveB2CAccessTokenProvider(
                            authAuthority.ClientId,
                            authAuthority.Authority,
                            redirectUri,
                            authAuthority.Scopes,
                            handler);
                    }
                }
            };
        }

        /// <summary>
        /// Created once at type initialization, but public and not readonly, so it can be replaced.
        /// </summary>
        public static CloudProvider Instance = new CloudProvider();
    }
}
