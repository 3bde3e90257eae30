// APM API stand-in, security area: personal access tokens for the signed-in user, limited to a grid it may enter.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.IdentityModel.Tokens;

namespace Servers.Api;

public sealed class SecurityArea : IApiArea
{
    /// <summary>The tokens handed out, by token: whose they are, for which grid and scopes, until when.</summary>
    public static readonly ConcurrentDictionary<string, PersonalAccessToken> Issued = new();

    public void Map(RouteGroupBuilder api, StandInData data)
    {
        var grids = new GridStore(data);
        api.MapPost("/security/tokens", (HttpContext http, TokenCreateBody body) =>
        {
            if (body == null || body.ExpiresInMinutes is < 1 or > 1440)
                return ApiServer.Problem(400, "expiresInMinutes must be between 1 and 1440.");
            var caller = ApiCaller.Of(http);
            if (body.GridSecondaryId is { } gridId)
            {
                var grid = grids.Find(gridId);
                if (grid == null) return ApiServer.Problem(404, "No such grid.");
                if (!grids.MayAccess(caller.Subject, grid)) return ApiServer.Problem(403, "This grid is not shared with you.");
            }
            var token = "pat_" + Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTimeOffset.UtcNow.AddMinutes(body.ExpiresInMinutes);
            Issued[token] = new PersonalAccessToken(caller.Subject, body.GridSecondaryId, body.Scopes ?? new List<string>(), expiresAt);
            return Results.Json(new { accessToken = token, expiresAt });
        });
    }

    public sealed class TokenCreateBody
    {
        public int ExpiresInMinutes { get; set; }
        public Guid? GridSecondaryId { get; set; }
        public Guid? FacilitySecondaryId { get; set; }
        public Guid? StreamSecondaryId { get; set; }
        public List<string> Scopes { get; set; }
    }

    public sealed record PersonalAccessToken(string Subject, Guid? GridSecondaryId, List<string> Scopes, DateTimeOffset ExpiresAt);
}
