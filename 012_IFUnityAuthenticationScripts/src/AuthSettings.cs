/*
 * Reads the shipped sign-in settings from a JSON file and turns them into CloudDetails whose
 * token-provider factory builds a broker client. The factory lambda captures the settings object
 * and reads it only when invoked, so Issuer is parsed into a Uri at that point rather than at load
 * time.
 */
using System;
using System.IO;
using System.Text.Json;
using IF.Auth.Abstractions;
using IF.Auth.Provider.Broker;
using IF.Auth.Provider.Broker.Storage;
using UnityEngine;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>
    /// The sign-in settings shipped with the player: the broker (issuer, client id, scope) and the
    /// API and web app addresses, read from <c>StreamingAssets/auth-settings.json</c>.
    /// </summary>
    public class AuthSettings
    {
        public const string FileName = "auth-settings.json";

        public string Name { get; set; }
        public string Issuer { get; set; }
        public string ClientId { get; set; }
        public string Scope { get; set; }
        public string ApiUrl { get; set; }
        public string AppUrl { get; set; }

        /// <summary>
        /// Uses the player's StreamingAssets folder; a missing file throws FileNotFoundException
        /// instead of yielding default settings.
        /// </summary>
        public static AuthSettings Load() => Load(Path.Combine(Application.streamingAssetsPath, FileName));

        public static AuthSettings Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The sign-in settings file is missing.", path);
            // Keys match regardless of case and JSON comments are skipped, so "issuer" and
            // "Issuer" both fill Issuer; a file holding the JSON literal null yields null.
            return JsonSerializer.Deserialize<AuthSettings>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
        }
    }

    /// <summary>The broker cloud: sign-in through the broker, the session kept under persistentDataPath.</summary>
    public static class BrokerCloud
    {
        public const string Scheme = "broker";

        public static CloudDetails For(AuthSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // A missing Name becomes "Broker", a blank Scope uses the broker's default scope, and
            // a null redirect uses its portless loopback address. Issuer must be an absolute URI,
            // or the factory throws when called. Tokens are stored in an Auth folder under
            // persistentDataPath.
            return new CloudDetails
            {
                Name = settings.Name ?? "Broker",
                AuthenticationScheme = Scheme,
                ApiUrl = settings.ApiUrl,
                AppUrl = settings.AppUrl,
                CreateTokenProvider = (handler, redirectUri) => new BrokerAccessTokenProvider(
                    new BrokerClientOptions
                    {
                        Issuer = new Uri(settings.Issuer, UriKind.Absolute),
                        ClientId = settings.ClientId,
                        Scope = string.IsNullOrWhiteSpace(settings.Scope) ? BrokerClientOptions.DefaultScope : settings.Scope,
                        RedirectUri = redirectUri ?? BrokerClientOptions.PortlessLoopbackRedirectUri
                    },
                    new FileTokenStore(Path.Combine(Application.persistentDataPath, "Auth")),
                    handler)
            };
        }
    }
}
