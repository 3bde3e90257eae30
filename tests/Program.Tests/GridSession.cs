using System;
using System.Reactive.Subjects;
using System.Reflection;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>What the Lobby leaves behind for Scenes/Grid: alice signed in, a grid picked.</summary>
    internal static class GridSession
    {
        public static readonly Guid Environment = new("4a6b0c2e-1111-4e5f-8a9b-000000000001");

        /// <summary>The session with <paramref name="grid"/> picked (from the API at <paramref name="api"/>, else the shared stand-in), then Scenes/Grid loaded; returns the preferences.</summary>
        public static PreferencesManagerControl Open(Guid grid, Guid? environment = null, string api = null)
        {
            var services = new GameObject("Services");
            Object.DontDestroyOnLoad(services);
            var preferences = services.AddComponent<PreferencesManagerControl>();
            services.AddComponent<TokenStorageControl>().AccessToken =
                StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(30));
            services.AddComponent<TokenManagerControl>().CloudDetails = new CloudDetails { Name = "stand-in", ApiUrl = api ?? StandIns.Api.Address };
            var affinity = services.AddComponent<ResourceAffinityProviderControl>();
            services.AddComponent<ApiClientProviderControl>();
            services.AddComponent<DesktopConfigurationProviderControl>();
            Engine.Run(2);
            affinity.SetAllIds(environment ?? Environment, grid);
            SceneCatalog.RegisterAll();
            Engine.LoadFirstScene("Scenes/Grid");
            return preferences;
        }

        /// <summary>Hands spans on as the scene's receiver does when they arrive from the bus.</summary>
        public static void Feed(params Span[] spans)
        {
            var subject = (Subject<Span>)typeof(DiagnosticsReceiverControl).GetField("_spanReceived", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Object.FindAnyObjectByType<DiagnosticsReceiverControl>());
            foreach (var span in spans) subject.OnNext(span);
        }
    }
}
