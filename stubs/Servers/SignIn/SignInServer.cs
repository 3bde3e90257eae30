// Stand-in for the sign-in service (the broker): a plain OpenID Connect provider. Discovery, authorize (a sign-in
// form for the users in ServerData/signin.json), token (authorization code with PKCE, refresh token, and the custom
// steam_ticket and api_key grants), JWKS. Tokens are JWTs signed RS256 with a key made at start.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Servers.SignIn;

public sealed class SignInOptions
{
    public int Port { get; set; }
    public StandInData Data { get; set; }
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan IdTokenLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(2);
}

public sealed class SignInServer : StandInHost
{
    public const string SteamTicketGrant = "urn:ralvitor:params:oauth:grant-type:steam_ticket";
    public const string ApiKeyGrant = "urn:ralvitor:params:oauth:grant-type:api_key";
    public const string ApiAudience = "api";

    private readonly SignInOptions _options;
    private readonly RsaSecurityKey _key;
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
    private List<SignInUser> Users => _options.Data.Read<List<SignInUser>>("users") ?? new();
    private List<SignInClient> Clients => _options.Data.Read<List<SignInClient>>("clients") ?? new();
    private List<SignInApiKey> ApiKeys => _options.Data.Read<List<SignInApiKey>>("apiKeys") ?? new();

    private SignInServer(SignInOptions options)
    {
        _options = options;
        _key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
    }

    public static async Task<SignInServer> StartAsync(SignInOptions options)
    {
        options.Data ??= StandInData.Load();
        var server = new SignInServer(options);
        await server.StartAsync(options.Port, server.Map);
        return server;
    }

    /// <summary>An access token for <paramref name="subject"/> as the token endpoint would issue it.</summary>
    public string MintAccessToken(string subject, string clientId, string scope, TimeSpan lifetime, DateTime? notBefore = null)
    {
        var now = notBefore ?? DateTime.UtcNow;
        return Sign(ApiAudience, now, now + lifetime, new Dictionary<string, object>
        {
            ["sub"] = subject, ["client_id"] = clientId, ["scope"] = scope, ["jti"] = NewHandle(),
            ["name"] = Users.FirstOrDefault(u => u.Id == subject)?.Name ?? subject
        });
    }

    private void Map(WebApplication app)
    {
        // No userinfo_endpoint is served or advertised; OpenID Connect Discovery recommends one
        // but does not require it.
        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Address,
            ["authorization_endpoint"] = Address + "/authorize",
            ["token_endpoint"] = Address + "/token",
            ["jwks_uri"] = Address + "/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token", SteamTicketGrant, ApiKeyGrant },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
            ["scopes_supported"] = new[] { "openid", "profile", "offline_access", "api" },
            ["token_endpoint_auth_methods_supported"] = new[] { "none", "client_secret_post" }
        }));
        app.MapGet("/jwks", () =>
        {
            var p = _key.Rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _key.KeyId,
                n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });
        });
        app.MapGet("/authorize", (HttpContext http) => Authorize(http, null));
        app.MapPost("/authorize", async Task<IResult> (HttpContext http) => Authorize(http, await http.Request.ReadFormAsync()));
        app.MapPost("/token", async Task<IResult> (HttpContext http) => Token(await http.Request.ReadFormAsync()));
    }

    // --- authorize: the request's own fields come in the query; the form adds the user's answer ---------------

    private IResult Authorize(HttpContext http, IFormCollection form)
    {
        string Q(string name) => http.Request.Query[name].FirstOrDefault() ?? form?[name].FirstOrDefault();
        // Only clients marked Public get past authorize, and only to an http loopback redirect
        // without a fragment, whereas OAuth 2.0 also runs the code flow for confidential clients.
        var client = Clients.FirstOrDefault(c => c.ClientId == Q("client_id"));
        var redirect = Q("redirect_uri");
        // Without a known client and a registered redirect there is nowhere safe to send an error.
        if (client == null || !client.Public || !IsLoopbackRedirect(redirect))
            return Results.Content(Page("Sign-in error", "<p>Unknown client or redirect address.</p>"), "text/html", statusCode: 400);

        var state = Q("state");
        if (Q("response_type") != "code")
            return Redirect(redirect, ("error", "unsupported_response_type"), ("state", state));
        // PKCE with S256 is demanded of every request here, whereas RFC 7636 leaves PKCE optional
        // and also defines the plain method.
        if (string.IsNullOrEmpty(Q("code_challenge")) || Q("code_challenge_method") != "S256")
            return Redirect(redirect, ("error", "invalid_request"), ("error_description", "PKCE with S256 is required."), ("state", state));
        if (form == null) return Results.Content(SignInForm(null), "text/html");
        if (form["action"] == "cancel")
            return Redirect(redirect, ("error", "access_denied"), ("error_description", "The user cancelled."), ("state", state));

        var user = Users.FirstOrDefault(u => string.Equals(u.UserName, form["username"], StringComparison.OrdinalIgnoreCase)
                                             && u.Password == form["password"]);
        if (user == null) return Results.Content(SignInForm("Wrong user name or password."), "text/html");

        var code = NewHandle();
        _codes[code] = new Grant(user.Id, client.ClientId, Q("scope") ?? "openid", DateTime.UtcNow + _options.CodeLifetime,
            redirect, Q("code_challenge"), Q("nonce"));
        return Redirect(redirect, ("code", code), ("state", state), ("iss", Address));
    }

    private static string SignInForm(string error) => Page("Sign in",
        (error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>") +
        "<form method=\"post\"><label>User name <input name=\"username\"></label> " +
        "<label>Password <input name=\"password\" type=\"password\"></label> " +
        "<button name=\"action\" value=\"signin\">Sign in</button> <button name=\"action\" value=\"cancel\">Cancel</button></form>");

    private static string Page(string title, string body)
        => $"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>";

    private static bool IsLoopbackRedirect(string redirect)
        => Uri.TryCreate(redirect, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback
           && string.IsNullOrEmpty(uri.Fragment);

    private static IResult Redirect(string redirect, params (string Name, string Value)[] query)
    {
        var sb = new StringBuilder(redirect).Append(redirect.Contains('?') ? '&' : '?');
        sb.AppendJoin('&', query.Where(q => q.Value != null).Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value)));
        return Results.Redirect(sb.ToString());
    }

    // --- token -----------------------------------------------------------------------------------------------

    private IResult Token(IFormCollection form)
    {
        string F(string name) => form[name].FirstOrDefault();
        // Client secrets are read only from the form body (client_secret_post) and an
        // Authorization: Basic header is not looked at, while RFC 6749 has servers accept Basic
        // for clients issued a password.
        var client = Clients.FirstOrDefault(c => c.ClientId == F("client_id"));
        if (client == null || (!client.Public && client.Secret != null && client.Secret != F("client_secret")))
            return Error("invalid_client", "Unknown client or wrong secret.", 401);

        switch (F("grant_type"))
        {
            case "authorization_code":
            {
                if (!_codes.TryRemove(F("code") ?? "", out var grant) || grant.ClientId != client.ClientId || grant.ExpiresAt < DateTime.UtcNow)
                    return Error("invalid_grant", "The code is unknown, spent or expired.");
                if (grant.RedirectUri != F("redirect_uri"))
                    return Error("invalid_grant", "redirect_uri differs from the authorize request.");
                // The verifier is only hashed and compared; the 43 to 128 character length that
                // RFC 7636 sets for it is not checked.
                var verifier = F("code_verifier");
                if (verifier == null || Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.CodeChallenge)
                    return Error("invalid_grant", "The PKCE code_verifier does not match.");
                return Issue(grant, idToken: true);
            }
            case "refresh_token":
            {
                if (!_refreshTokens.TryRemove(F("refresh_token") ?? "", out var grant) || grant.ClientId != client.ClientId)
                    return Error("invalid_grant", "The refresh token is unknown or spent.");
                return Issue(grant with { Nonce = null }, idToken: false);
            }
            case SteamTicketGrant:
            {
                // Here the ticket is taken as the hex of a SteamID's UTF-8 text and matched
                // against the users' SteamId, with no call to Steam, while a real Steam session
                // ticket is an opaque blob checked through the Steam Web API's
                // AuthenticateUserTicket.
                var ticket = F("ticket");
                string steamId;
                try { steamId = Encoding.UTF8.GetString(Convert.FromHexString(ticket ?? "")); }
                catch (FormatException) { return Error("invalid_request", "The ticket is not hex."); }
                var user = Users.FirstOrDefault(u => u.SteamId != null && u.SteamId == steamId);
                if (user == null) return Error("invalid_grant", "Steam did not vouch for this ticket.");
                return Issue(new Grant(user.Id, client.ClientId, F("scope") ?? "openid", default, null, null, null), idToken: true);
            }
            case ApiKeyGrant:
            {
                var key = ApiKeys.FirstOrDefault(k => k.Key == F("api_key") && k.ClientId == client.ClientId);
                if (key == null) return Error("invalid_grant", "The API key is unknown.");
                var scope = F("scope") ?? key.Scope;
                if (scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Except(key.Scope.Split(' ')).Any())
                    return Error("invalid_scope", "The key does not allow that scope.");
                return Issue(new Grant(key.Subject, client.ClientId, scope, default, null, null, null), idToken: false, refresh: false);
            }
            default:
                return Error("unsupported_grant_type", null);
        }
    }

    private IResult Issue(Grant grant, bool idToken, bool refresh = true)
    {
        var scopes = grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lifetime = _options.AccessTokenLifetime;
        var body = new Dictionary<string, object>
        {
            ["access_token"] = MintAccessToken(grant.Subject, grant.ClientId, grant.Scope, lifetime),
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)lifetime.TotalSeconds,
            ["scope"] = grant.Scope
        };
        if (idToken && scopes.Contains("openid"))
        {
            var now = DateTime.UtcNow;
            var claims = new Dictionary<string, object> { ["sub"] = grant.Subject, ["auth_time"] = EpochTime.GetIntDate(now) };
            if (Users.FirstOrDefault(u => u.Id == grant.Subject) is { } user) claims["name"] = user.Name;
            if (grant.Nonce != null) claims["nonce"] = grant.Nonce;
            body["id_token"] = Sign(grant.ClientId, now, now + _options.IdTokenLifetime, claims);
        }
        if (refresh && scopes.Contains("offline_access"))
        {
            var handle = NewHandle();
            _refreshTokens[handle] = grant;
            body["refresh_token"] = handle;
        }
        return Results.Json(body, statusCode: 200);
    }

    private string Sign(string audience, DateTime notBefore, DateTime expires, IDictionary<string, object> claims)
        => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Address,
            Audience = audience,
            IssuedAt = notBefore,
            NotBefore = notBefore,
            Expires = expires,
            Claims = claims,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256)
        });

    private static IResult Error(string error, string description, int status = 400)
        => Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: status);

    private static string NewHandle() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    private sealed record Grant(string Subject, string ClientId, string Scope, DateTime ExpiresAt, string RedirectUri,
        string CodeChallenge, string Nonce);
}

public sealed class SignInUser
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string SteamId { get; set; }
}

public sealed class SignInClient
{
    public string ClientId { get; set; }
    public bool Public { get; set; }
    public string Secret { get; set; }
}

public sealed class SignInApiKey
{
    public string Key { get; set; }
    public string ClientId { get; set; }
    public string Subject { get; set; }
    public string Scope { get; set; }
}
