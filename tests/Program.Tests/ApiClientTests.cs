/*
 * Exercises the HTTP API clients against sign-in and API servers started inside the test process.
 * Each test mints a bearer token for a subject through the sign-in server and builds a client
 * configuration pointing at the API server. It then checks either the returned model or the status
 * carried by an ApiException<ProblemDetails>. Both servers start on first use through one lazy
 * task shared by every test, and every client reuses one static HttpClient.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IF.Api.Http.Abstractions;
using IF.APM.App.Http.Api.Client;
using Servers.Api;
using Servers.SignIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The sign-in and API stand-ins, started once in this process on free loopback ports.</summary>
    public static class StandIns
    {
        /// <summary>
        /// Lazy keeps the start-up task, so the servers start once, on the first access to SignIn
        /// or Api, and later accesses await the same task. A start-up failure is kept in that
        /// faulted task and rethrown to every caller.
        /// </summary>
        private static readonly Lazy<Task<(SignInServer SignIn, ApiServer Api)>> Servers = new(async () =>
        {
            var signIn = await SignInServer.StartAsync(new SignInOptions());
            // The API server needs the sign-in server's address as its Issuer option, so the two
            // starts are awaited one after the other rather than together.
            var api = await ApiServer.StartAsync(new ApiOptions { Issuer = signIn.Address });
            return (signIn, api);
        });

        /// <summary>
        /// Fixed subject ids the tokens are minted for. The tests expect the API server to share
        /// three grids with Alice and only the Search grid with Bob.
        /// </summary>
        public const string Alice = "7d1f6c1e-0b7a-4c55-9a43-1a2b3c4d5e01";
        public const string Bob = "7d1f6c1e-0b7a-4c55-9a43-1a2b3c4d5e02";
        public const string Client = "program-desktop";

        /// <summary>
        /// Blocks on the start-up task: the first access from any test pays the start cost, and
        /// later ones get the finished result.
        /// </summary>
        public static SignInServer SignIn => Servers.Value.GetAwaiter().GetResult().SignIn;
        public static ApiServer Api => Servers.Value.GetAwaiter().GetResult().Api;
    }

    public class ApiClientTests
    {
        /// <summary>
        /// Ids the API server is expected to hold: two grids, the Production environment, and the
        /// client used in the version lookups.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        private static readonly Guid Search = new("9c3e1f20-2222-4d6a-b7c8-000000000002");
        private static readonly Guid Production = new("4a6b0c2e-1111-4e5f-8a9b-000000000001");
        private static readonly Guid ThreeDClient = new("00000000-1337-0001-0000-000000000000");
        /// <summary>
        /// Shared by every client the tests build.
        /// </summary>
        private static readonly HttpClient Http = new();

        /// <summary>
        /// The token is minted for the subject with the openid and api scopes and a lifetime of the
        /// given minutes, 60 by default.
        /// </summary>
        private static ApiClientConfiguration As(string subject, double minutes = 60)
            => new() { BaseUrl = StandIns.Api.Address, AccessToken = StandIns.SignIn.MintAccessToken(subject, StandIns.Client, "openid api", TimeSpan.FromMinutes(minutes)) };

        /// <summary>
        /// Passes a time ten minutes back with a one-minute lifetime, so the token is already past
        /// its expiry when sent; the refused-entries theory uses it for the 401 case.
        /// </summary>
        private static ApiClientConfiguration Expired(string subject)
            => new() { BaseUrl = StandIns.Api.Address, AccessToken = StandIns.SignIn.MintAccessToken(subject, StandIns.Client, "api", TimeSpan.FromMinutes(1), DateTime.UtcNow.AddMinutes(-10)) };

        [Fact]
        public async Task GridPickerListsTheGridsSharedWithTheUserWithTheirEnvironments()
        {
            // Names come back in the server's order. The tuple then checks Search's environment,
            // banner flag, scope and node count in one comparison.
            var alice = await new GeneralClient(As(StandIns.Alice), Http).GetGridPickerAsync();
            Assert.Equal(new[] { "Checkout", "Search", "Checkout (staging)" }, alice.Items.Select(i => i.Name));
            var search = alice.Items.Single(i => i.SecondaryId == Search);
            Assert.Equal(("Production", Production, true, Scope.User, 5),
                (search.EnvironmentName, search.EnvironmentSecondaryId.Value, search.ShowBanner, search.Scope.Value, search.NodeCount.Value));

            var bob = await new GeneralClient(As(StandIns.Bob), Http).GetGridPickerAsync();
            Assert.Equal(new Guid?[] { Search }, bob.Items.Select(i => i.SecondaryId));
        }

        [Fact]
        public async Task EnteringAGridGivesTheInstanceItsAssistantTiersAndEnergy()
        {
            // The server keeps energy in a shared dictionary, so clearing this instance's entry
            // keeps the result from depending on which tests ran before.
            Servers.Api.AssistantArea.LiveEnergy.TryRemove(new Guid("5e8d2a10-3333-4b7c-9d0e-000000000001"), out _);   // no chat has spent any yet
            var entered = await new GeneralClient(As(StandIns.Alice), Http).EnterInstanceAsync(new EnterInstanceInputModel(Checkout));
            Assert.Equal((new Guid("5e8d2a10-3333-4b7c-9d0e-000000000001"), "Checkout", Scope.Environment),
                (entered.Instance.Id.Value, entered.Instance.Name, entered.Instance.Scope.Value));
            Assert.Equal("standin-medium", entered.Assistant.Tiers.Medium.DeploymentName);
            Assert.Equal((EnergyState.Rested, 100), (entered.Energy.State.Value, entered.Energy.Level.Value));

            // Bob reaches the observatory through the spaces list: the space with layout id "so"
            // supplies the id to enter. Its assistant has no heavy tier.
            var space = (await new GeneralClient(As(StandIns.Bob), Http).GetSpacesAsync()).Items.Single(s => s.LayoutId == "so");
            var observatory = await new GeneralClient(As(StandIns.Bob), Http).EnterInstanceAsync(new EnterInstanceInputModel(space.SecondaryId.Value));
            Assert.Equal("Spatial Observatory", observatory.Instance.Name);
            Assert.Null(observatory.Assistant.Tiers.Heavy);
        }

        [Theory]
        [InlineData("bob", "checkout", 403)]     // a grid not shared with the user
        [InlineData("alice", "unknown", 404)]
        [InlineData("expired", "checkout", 401)] // the bearer has expired
        public async Task RefusedEntriesRaiseApiExceptionsWithTheStatusAndProblem(string who, string grid, int status)
        {
            // Any who value other than bob or alice gets the expired token.
            var configuration = who switch
            {
                "bob" => As(StandIns.Bob), "alice" => As(StandIns.Alice), _ => Expired(StandIns.Alice)
            };
            // Any grid value other than checkout enters a fresh random id the server cannot know,
            // which is the 404 case.
            var target = grid == "checkout" ? Checkout : Guid.NewGuid();
            var ex = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(
                () => new GeneralClient(configuration, Http).EnterInstanceAsync(new EnterInstanceInputModel(target)));
            // Both the HTTP status on the exception and the Status in the problem body must equal
            // the expected code.
            Assert.Equal(status, ex.StatusCode);
            Assert.Equal(status, ex.Result.Status);
        }

        [Theory]
        [InlineData("linuxplayer", true, "1.0.0")]
        [InlineData("linuxplayer", false, "1.1.0")]
        [InlineData("steampc", false, "1.0.0")]
        public async Task LatestClientVersionFollowsPlatformAndChannel(string platform, bool stable, string expected)
        {
            // Same client and environment for each case, varying only platform and channel. An
            // unknown environment id must give 404 for each combination.
            var latest = await new PreferencesClient(As(StandIns.Alice), Http).GetRichClientLatestVersionAsync(ThreeDClient, platform, Production, stable);
            Assert.Equal(expected, latest.Version);
            var ex = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() =>
                new PreferencesClient(As(StandIns.Alice), Http).GetRichClientLatestVersionAsync(ThreeDClient, platform, Guid.NewGuid(), stable));
            Assert.Equal(404, ex.StatusCode);
        }

        [Fact]
        public async Task PersonalAccessTokenIsMintedOnlyForAGridTheUserMayEnter()
        {
            // The expiry check below shows 15 is the lifetime in minutes; the token is for the
            // Checkout grid with the read scope.
            var body = new TokenCreateModel(15, Checkout, null, null, new[] { "read" });
            var token = await new SecurityClient(As(StandIns.Alice), Http).CreatePersonalAccessTokenAsync(body);
            Assert.False(string.IsNullOrEmpty(token.AccessToken));
            // Allows a minute either side of fifteen, so the time between minting and asserting
            // does not fail the test.
            Assert.InRange(token.ExpiresAt.Value, DateTimeOffset.UtcNow.AddMinutes(14), DateTimeOffset.UtcNow.AddMinutes(16));

            // The same body is refused with 403 for Bob, whose grids do not include Checkout.
            var ex = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => new SecurityClient(As(StandIns.Bob), Http).CreatePersonalAccessTokenAsync(body));
            Assert.Equal(403, ex.StatusCode);
        }
    }
}
