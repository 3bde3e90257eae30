// Stand-in for the APM HTTP API: every IApiArea in this assembly maps its routes under /api on one route group
// that admits only callers with a valid access token from the sign-in service (checked against its JWKS).
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Servers.Api;

/// <summary>One API area (grids, releases, security, …): a file that maps its routes on the shared group.</summary>
public interface IApiArea
{
    void Map(RouteGroupBuilder api, StandInData data);
}

/// <summary>The signed-in caller of an API route: the token's subject and name.</summary>
public sealed record ApiCaller(string Subject, string Name)
{
    public static ApiCaller Of(HttpContext http) => (ApiCaller)http.Items[typeof(ApiCaller)];
}

public sealed class ApiOptions
{
    public int Port { get; set; }
    public StandInData Data { get; set; }

    /// <summary>The sign-in service whose tokens the API accepts (its discovery names the JWKS).</summary>
    public string Issuer { get; set; }

    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromSeconds(30);
}

public sealed class ApiServer : StandInHost
{
    private readonly ApiOptions _options;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private IList<SecurityKey> _keys;

    private ApiServer(ApiOptions options) => _options = options;

    public static async Task<ApiServer> StartAsync(ApiOptions options)
    {
        options.Data ??= StandInData.Load();
        var server = new ApiServer(options);
        await server.StartAsync(options.Port, server.Map);
        return server;
    }

    private void Map(WebApplication app)
    {
        var api = app.MapGroup("/api");
        api.AddEndpointFilter(async (context, next) =>
        {
            var caller = await AuthenticateAsync(context.HttpContext.Request.Headers.Authorization.ToString());
            if (caller == null)
                return Problem(401, "The access token is missing, invalid or expired.");
            context.HttpContext.Items[typeof(ApiCaller)] = caller;
            return await next(context);
        });
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes()
                     .Where(t => typeof(IApiArea).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                     .OrderBy(t => t.FullName, StringComparer.Ordinal))
            ((IApiArea)Activator.CreateInstance(type)).Map(api, _options.Data);
    }

    /// <summary>An RFC 9457 problem answer, as the API reports refusals.</summary>
    public static IResult Problem(int status, string detail)
        => Results.Problem(statusCode: status, detail: detail, title: status switch
        {
            400 => "Bad request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not found", _ => "Error"
        });

    private async Task<ApiCaller> AuthenticateAsync(string authorization)
    {
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = authorization.Substring(7).Trim();
        var result = await ValidateAsync(token, refresh: false);
        if (result.Exception is SecurityTokenSignatureKeyNotFoundException) result = await ValidateAsync(token, refresh: true);
        if (!result.IsValid) return null;
        var subject = result.ClaimsIdentity.FindFirst("sub")?.Value;
        return subject == null ? null : new ApiCaller(subject, result.ClaimsIdentity.FindFirst("name")?.Value ?? subject);
    }

    private async Task<TokenValidationResult> ValidateAsync(string token, bool refresh)
    {
        IList<SecurityKey> keys;
        try { keys = await KeysAsync(refresh); }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            return new TokenValidationResult { IsValid = false, Exception = ex };
        }
        return await new JsonWebTokenHandler { MapInboundClaims = false }.ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidIssuer = _options.Issuer.TrimEnd('/'),
            ValidAudience = SignIn.SignInServer.ApiAudience,
            IssuerSigningKeys = keys,
            ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 },
            ClockSkew = _options.ClockSkew,
            RequireExpirationTime = true
        });
    }

    private async Task<IList<SecurityKey>> KeysAsync(bool refresh)
    {
        if (_keys != null && !refresh) return _keys;
        using var discovery = System.Text.Json.JsonDocument.Parse(
            await _http.GetStringAsync(_options.Issuer.TrimEnd('/') + "/.well-known/openid-configuration"));
        var jwks = await _http.GetStringAsync(discovery.RootElement.GetProperty("jwks_uri").GetString());
        return _keys = new JsonWebKeySet(jwks).GetSigningKeys();
    }
}
