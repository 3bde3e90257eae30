/*
 * Exercises the lobby against an in-process sign-in service and API: which token the client
 * factory uses, platform naming, persisted resource affinity, switching interfaces, the grid
 * picker, refused entries, a grid chosen during another entry, and the new-version dialog.
 * Sessions and providers are marked DontDestroyOnLoad through SignedInAs and Lasting, so they
 * survive the scene loads the tests trigger. Progress is awaited with frame-bounded
 * Engine.RunUntil calls, and affinity changes drive entry through
 * DesktopConfigurationProviderControl.
 */
using System;
using System.Linq;
using IF.Api.Http.Abstractions;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Preferences.Scripts;
using Scenes.Lobby.Scripts;
using Shared.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    public class LobbyTests : SceneTest
    {
        /// <summary>
        /// These are fixed ids that the tests pass to SetAllIds and compare with what the providers
        /// store afterwards. CheckoutStaging is the grid entered when the staging Checkout card is
        /// picked.
        /// </summary>
        private static readonly Guid Production = new("4a6b0c2e-1111-4e5f-8a9b-000000000001");
        private static readonly Guid Staging = new("4a6b0c2e-1111-4e5f-8a9b-000000000002");
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        private static readonly Guid Search = new("9c3e1f20-2222-4d6a-b7c8-000000000002");
        private static readonly Guid CheckoutStaging = new("9c3e1f20-2222-4d6a-b7c8-000000000003");

        /// <summary>
        /// The token is minted for StandIns.Client with scope "openid api" and lasts the given
        /// number of minutes, 60 by default.
        /// </summary>
        private static string TokenFor(string subject, double minutes = 60)
            => StandIns.SignIn.MintAccessToken(subject, StandIns.Client, "openid api", TimeSpan.FromMinutes(minutes));

        /// <summary>A signed-in session, as the login leaves it: the broker cloud chosen and the user's token held.</summary>
        private static void SignedInAs(string subject)
        {
            var go = new GameObject("TokenManager", typeof(TokenStorageControl), typeof(TokenManagerControl));
            // Kept across loads, so LoadFirstScene and later scene changes still find the session.
            Object.DontDestroyOnLoad(go);
            go.GetComponent<TokenManagerControl>().CloudDetails = BrokerCloud.For(AuthSettings.Load());
            go.GetComponent<TokenStorageControl>().AccessToken = TokenFor(subject);
        }

        /// <summary>
        /// Creates the component, keeps it across scene loads, and runs one frame so its startup
        /// code runs before the test uses it.
        /// </summary>
        private static T Lasting<T>() where T : Component
        {
            var component = Make<T>();
            Object.DontDestroyOnLoad(component.gameObject);
            Engine.Run(1);
            return component;
        }

        /// <summary>
        /// Sorting by hierarchy path makes the card order stable, since FindObjectsSortMode.None
        /// promises no order.
        /// </summary>
        private static string[] Cards() => Object.FindObjectsByType<GridCardControl>(FindObjectsSortMode.None)
            .OrderBy(c => Engine.PathOf(c.gameObject)).Select(c => c.GridName).ToArray();

        [Fact]
        public void ClientFactoryUsesTheCloudAndTokenAndAttributesAssistantCallsToItsOwnCredential()
        {
            SignedInAs(StandIns.Alice);
            var provider = Make<ApiClientProviderControl>();
            Assert.True(provider.HasValidToken());
            int Grids(IF.APM.App.Http.Api.Client.IGeneralClient c) => c.GetGridPickerAsync().GetAwaiter().GetResult().Items.Count;
            Assert.Equal(3, Grids(provider.GetGeneralClient()));
            // StandIns.Alice sees 3 grids. With no assistant credential minted, the assistant
            // client falls back to the user token and sees the same 3.
            Assert.Equal(3, Grids(provider.GetGeneralClientForAssistant())); // nothing minted: the user's token

            // With a credential valid for 30 minutes, only assistant calls switch to the other
            // subject, who sees 1 grid. The user client still sees 3.
            provider.AssistantCredential.Mint(TokenFor(StandIns.Bob), DateTimeOffset.UtcNow.AddMinutes(30));
            Assert.Equal(1, Grids(provider.GetGeneralClientForAssistant()));
            Assert.Equal(3, Grids(provider.GetGeneralClient()));
            // A credential expiring in one minute falls inside the expiry guard, so the assistant
            // client goes back to the user token and sees 3.
            provider.AssistantCredential.Mint(TokenFor(StandIns.Bob), DateTimeOffset.UtcNow.AddMinutes(1)); // inside the expiry guard
            Assert.Equal(3, Grids(provider.GetGeneralClientForAssistant()));

            // Clearing the cloud details makes HasValidToken false and makes GetApmClient throw
            // InvalidOperationException.
            Object.FindFirstObjectByType<TokenManagerControl>().CloudDetails = null;
            Assert.False(provider.HasValidToken());
            Assert.Throws<InvalidOperationException>(() => provider.GetApmClient());
        }

        /// <summary>
        /// The rows show that a Windows build is named steampc if it has a non-blank SteamAppId or
        /// a data path under steamapps. A blank id with a plain path gives windowsplayer. Linux
        /// stays linuxplayer even with both.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.WindowsPlayer, "480", "C:/Games/App_Data", "steampc")]
        [InlineData(RuntimePlatform.WindowsPlayer, null, @"D:\Steam\steamapps\common\App\App_Data", "steampc")]
        [InlineData(RuntimePlatform.WindowsPlayer, " ", "C:/Games/App_Data", "windowsplayer")]
        [InlineData(RuntimePlatform.LinuxPlayer, "480", "/home/u/.steam/steamapps/common/App/App_Data", "linuxplayer")]
        public void PlatformIsNamedSteamOnlyForASteamWindowsBuild(RuntimePlatform platform, string steamAppId, string dataPath, string name)
        {
            // The lookup returns the row's app id only for the "SteamAppId" variable and null for
            // any other.
            Assert.Equal(name, new ClientPlatform(platform, v => v == "SteamAppId" ? steamAppId : null, dataPath).Name);
        }

        [Fact]
        public void ResourceAffinityIsKeptAcrossRunsAndInvalidatingTheGridKeepsTheEnvironment()
        {
            var affinity = Make<ResourceAffinityProviderControl>();
            // One frame lets the provider load its stored state before the first assertion.
            Engine.Run(1);
            ResourceAffinityConfiguration announced = null;
            affinity.OnAffinityChanged.AddListener(c => announced = c);
            Assert.False(affinity.IsConfigured);
            affinity.SetAllIds(Production, Search, "Search and catalogue", true);
            // SetAllIds raises OnAffinityChanged with the same instance that Value then holds.
            Assert.Same(affinity.Value, announced);

            // After Relaunch, a fresh provider reads back all four values, which shows they were
            // persisted.
            Relaunch();
            affinity = Make<ResourceAffinityProviderControl>();
            Engine.Run(1);
            Assert.True(affinity.IsConfigured);
            Assert.Equal((Production, Search, "Search and catalogue", true), (affinity.Value.EnvironmentSecondaryId.Value,
                affinity.Value.GridSecondaryId.Value, affinity.Value.GridDescription, affinity.Value.GridShowBanner));
            Assert.Equal(Search, new ResourceAffinityGridAffinity(affinity).GridSecondaryId);

            // InvalidateGrid clears the grid id, description and banner flag but keeps the
            // environment. IsConfigured turns false and the grid affinity reports Guid.Empty.
            affinity.InvalidateGrid();
            Assert.False(affinity.IsConfigured);
            Assert.Equal((Production, (string)null, false), (affinity.Value.EnvironmentSecondaryId.Value, affinity.Value.GridDescription, affinity.Value.GridShowBanner));
            Assert.Equal(Guid.Empty, new ResourceAffinityGridAffinity(affinity).GridSecondaryId);
        }

        [Fact]
        public void LobbySwitchesInterfacesWithTheCutsceneCameraAndTheMenuReloadsTheLobby()
        {
            SignedInAs(StandIns.Alice);
            Engine.LoadFirstScene("Scenes/Lobby");
            Engine.Run(3);
            Assert.NotNull(Find("Lobby/Main"));
            Assert.Null(Find("Lobby/Settings"));

            // Settings replaces the Main panel with the Settings panel. The mixing camera then
            // blends fully onto its first child within 50 frames.
            Click("Lobby/Main/Settings");
            Engine.Run(1);
            Assert.NotNull(Find("Lobby/Settings"));
            Assert.Null(Find("Lobby/Main"));
            var camera = Object.FindFirstObjectByType<CinemachineMixingCamera>();
            Assert.True(Engine.RunUntil(() => camera.GetWeight(0) > 0.999f && camera.GetWeight(1) < 0.001f, 50));

            Click("Lobby/Settings/Back");
            Engine.Run(1);
            Click("Lobby/Main/Menu");
            Engine.Run(1);
            Assert.NotNull(Find("MainMenu/Panel"));
            // Click returns text starting "clicked" only when the button was pressed. The menu's
            // Lobby item reloads Scenes/Lobby.
            Assert.StartsWith("clicked", Click("MainMenu/Panel/Lobby"));
            Assert.True(Engine.RunUntil(() => ActiveScene == "Scenes/Lobby", 200));
        }

        [Fact]
        public void DollySelectorShowsThePanelAtTheCameraPositionAndNoneBeyondTheLast()
        {
            var camera = new GameObject("Dolly", typeof(CinemachineCamera), typeof(CinemachineSplineDolly));
            DollyDrivenInterfaceSelectorControl selector;
            // Inside Deferred, component startup waits until the block ends. The selector's Camera
            // and Interfaces are set before it first runs.
            using (Engine.Deferred())
            {
                selector = Make<DollyDrivenInterfaceSelectorControl>();
                selector.Camera = camera.GetComponent<CinemachineCamera>();
                selector.Interfaces.AddRange(Enumerable.Range(0, 3).Select(i => new GameObject("Panel" + i)));
            }
            bool[] Shown() => selector.Interfaces.Select(p => p.activeSelf).ToArray();
            Engine.Run(2);
            // Before any selection, the panel chosen from the dolly camera's position is index 1.
            Assert.Equal(new[] { false, true, false }, Shown());
            selector.SelectInterface(2);
            Engine.Run(1);
            Assert.Equal(new[] { false, false, true }, Shown());
            // Index 5 is past the last of the three panels, so every panel is hidden.
            selector.SelectInterface(5);
            Engine.Run(1);
            Assert.Equal(new[] { false, false, false }, Shown());
        }

        [Fact]
        public void GridPickerListsTheUsersGridsFiltersAndEntersThePickedOneInTheGridScene()
        {
            SignedInAs(StandIns.Alice);
            Engine.LoadFirstScene("Scenes/Lobby");
            // StandIns.Alice's three grids come grouped under the Production and Staging headers.
            Assert.True(Engine.RunUntil(() => Cards().Length == 3, 2000), "the picker did not open with the grids");
            Assert.Equal(new[] { "Production", "Staging" }, Object.FindObjectsByType<EnvironmentHeaderControl>(FindObjectsSortMode.None)
                .Select(h => h.EnvironmentNameLabel.text).OrderBy(n => n));

            // Searching "STAGING" matches "Checkout (staging)", so the filter ignores case and
            // leaves one card.
            ConsoleInput.Execute("type GridPicker/Panel/Search STAGING");
            Engine.Run(1);
            Assert.Equal(new[] { "Checkout (staging)" }, Cards());
            Assert.True(Engine.RunUntil(() => Find("GridPicker/Panel/Enter").GetComponent<Button>().interactable, 200));
            Click("GridCard(Clone)/Card");
            Assert.StartsWith("clicked", Click("GridPicker/Panel/Enter"));
            // Entering loads Scenes/Grid and leaves the Staging environment and the
            // CheckoutStaging grid in the affinity provider.
            Assert.True(Engine.RunUntil(() => ActiveScene == "Scenes/Grid", 200));
            var affinity = Object.FindFirstObjectByType<ResourceAffinityProviderControl>();
            Assert.Equal((Staging, CheckoutStaging), (affinity.Value.EnvironmentSecondaryId.Value, affinity.Value.GridSecondaryId.Value));
        }

        [Fact]
        public void RefusedEntryReopensThePickerAndAnExpiredSignInLogsOut()
        {
            SignedInAs(StandIns.Bob);
            // The entry provider is kept across loads so its listener and refusal state outlive
            // the lobby load.
            var enter = Lasting<DesktopConfigurationProviderControl>();
            Engine.LoadFirstScene("Scenes/Lobby");
            Assert.True(Engine.RunUntil(() => Cards().SequenceEqual(new[] { "Search" }), 2000));
            var picker = Object.FindFirstObjectByType<GridSelectModalControl>();
            // The picker is closed here so that reopening it after a refusal can be asserted.
            picker.Close();
            string denied = null;
            enter.OnAccessDenied.AddListener(s => denied = s);

            // Choosing a grid the user cannot access is refused as NoAccess, with the fixed
            // sentence, and the picker opens again.
            Object.FindFirstObjectByType<ResourceAffinityProviderControl>().SetAllIds(Production, Checkout); // not shared with Bob
            Assert.True(Engine.RunUntil(() => denied != null, 1000));
            Engine.Run(3);
            Assert.Equal((EnterRefusal.NoAccessSentence, EnterRefusalKind.NoAccess, true, true),
                (denied, enter.Refusal, enter.AccessDenied, picker.IsOpen));

            // With the token invalidated, even an accessible grid is refused as SignInExpired, and
            // the app moves to Scenes/Login.
            Object.FindFirstObjectByType<TokenStorageControl>().Invalidate();
            denied = null;
            Object.FindFirstObjectByType<ResourceAffinityProviderControl>().SetAllIds(Production, Search);
            Assert.True(Engine.RunUntil(() => denied != null, 1000));
            Assert.Equal(EnterRefusalKind.SignInExpired, enter.Refusal);
            Assert.True(Engine.RunUntil(() => ActiveScene == "Scenes/Login", 500));
        }

        [Fact]
        public void AGridChosenWhileAnotherIsStillBeingEnteredIsEnteredNext()
        {
            SignedInAs(StandIns.Alice);
            var enter = Lasting<DesktopConfigurationProviderControl>();
            Engine.LoadFirstScene("Scenes/Lobby");
            Assert.True(Engine.RunUntil(() => Cards().Length == 3, 2000));
            Object.FindFirstObjectByType<GridSelectModalControl>().Close();

            var affinity = Object.FindFirstObjectByType<ResourceAffinityProviderControl>();
            // The second choice arrives while the first is still being entered. Search ends up
            // entered and is still the entered grid 30 frames later.
            affinity.SetAllIds(Production, Checkout);
            affinity.SetAllIds(Production, Search);
            Assert.True(Engine.RunUntil(() => enter.Value?.Instance?.Name == "Search", 1000), $"entered {enter.Value?.Instance?.Name}");
            Engine.Run(30);
            Assert.Equal(("Search", Search), (enter.Value?.Instance?.Name, enter.GridSecondaryId));
        }

        [Theory]
        [InlineData(401, false, EnterRefusalNextScreen.SignIn)]
        [InlineData(401, true, EnterRefusalNextScreen.None)]
        [InlineData(404, true, EnterRefusalNextScreen.GridPicker)]
        [InlineData(500, false, EnterRefusalNextScreen.None)]
        public void RefusalsAreClassifiedFromTheApiStatusWhereverItIsWrapped(int status, bool replay, EnterRefusalNextScreen next)
        {
            // The ApiException is nested two levels down, inside an InvalidOperationException
            // inside an AggregateException. Classify still reads its status. Going by the rows, a
            // 401 leads to sign-in only without a replay, a 404 leads to the grid picker, and a
            // 500 leads to no screen.
            var error = new AggregateException(new InvalidOperationException("enter", new ApiException("refused", status, "", null, null)));
            Assert.Equal(next, EnterRefusal.NextScreenFor(EnterRefusal.Classify(error), replay));
        }

        [Fact]
        public void NewerReleaseForThePlatformOpensTheDialogUntilTheUserOptsOut()
        {
            SignedInAs(StandIns.Alice);
            // A persisted grid choice and version 0.9.0 are set before the lobby loads. The dialog
            // then offers release 1.0.0 for this platform.
            Lasting<ResourceAffinityProviderControl>().SetAllIds(Production, Checkout);
            Application.version = "0.9.0";
            Engine.LoadFirstScene("Scenes/Lobby");
            Assert.True(Engine.RunUntil(() => Find("NewVersion/Panel") != null, 2000), "no new-version dialog");
            Assert.Equal("1.0.0", Object.FindFirstObjectByType<NewVersionAvailableModalControl>().VersionValueLabel.text);

            // NeverAsk turns off CheckForUpdates in the preferences and closes the dialog.
            Click("NewVersion/Panel/NeverAsk");
            Assert.False(Object.FindFirstObjectByType<PreferencesManagerControl>().Value.CheckForUpdates);
            Assert.Null(Find("NewVersion/Panel"));
        }
    }
}
