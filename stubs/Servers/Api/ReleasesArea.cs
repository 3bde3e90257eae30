// APM API stand-in, releases area: the latest release of a rich client for a platform and channel.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Servers.Api;

public sealed class ReleasesArea : IApiArea
{
    public void Map(RouteGroupBuilder api, StandInData data)
    {
        var grids = new GridStore(data);
        api.MapGet("/richclients/{clientId:guid}/versions/latest", (Guid clientId, string platform, Guid? environmentSecondaryId, bool? stable) =>
        {
            if (environmentSecondaryId is not { } environment || grids.Environments.All(e => e.SecondaryId != environment))
                return ApiServer.Problem(404, "No such environment.");
            var latest = (data.Read<List<Release>>("richClientReleases") ?? new())
                .Where(r => r.ClientId == clientId && string.Equals(r.Platform, platform, StringComparison.OrdinalIgnoreCase)
                            && (r.Stable || stable == false)
                            && Version.TryParse(r.Version, out _))
                .OrderByDescending(r => Version.Parse(r.Version))
                .FirstOrDefault();
            return latest == null
                ? ApiServer.Problem(404, "No release of this client for that platform.")
                : Results.Json(new { version = latest.Version });
        });
    }

    public sealed class Release
    {
        public Guid ClientId { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public bool Stable { get; set; }
    }
}
