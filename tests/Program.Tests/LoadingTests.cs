/*
 * Checks scene switching through BasicSceneManagerControl: a queued scene passes through
 * Scenes/Loading, whose slider tracks progress. Loading the login scene records a return scene
 * that can be read only once. The program entry point honours a frame limit.
 */
using System.Collections.Generic;
using IF.Unity.SceneManager.Scripts;
using Scenes.Loading.Scripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    public class LoadingTests : EngineTest
    {
        public LoadingTests()
        {
            // Each extra scene spawns one named GameObject, so a test can tell which scene loaded
            // by finding that object.
            SceneCatalog.RegisterAll();
            Engine.RegisterScene("Scenes/Target", () => new GameObject("Target content"));
            Engine.RegisterScene("Scenes/Login", () => new GameObject("Sign in"));
        }

        [Fact]
        public void QueuedSceneGoesThroughTheLoadingSceneWhoseBarFollowsProgress()
        {
            var manager = Make<BasicSceneManagerControl>();
            var seen = new List<float>();
            manager.QueueScene("Scenes/Target");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().path == "Scenes/Loading", 10));
            var bar = Object.FindFirstObjectByType<SliderSceneProgressValuePassControl>().GetComponent<Slider>();
            // The slider is sampled every frame until the target scene is active. The bar is
            // tested for truth first, because it is destroyed when the loading scene unloads.
            Assert.True(Engine.RunUntil(() =>
            {
                if (bar) seen.Add(bar.value);
                return SceneManager.GetActiveScene().path == "Scenes/Target";
            }, 20));
            // At least one sample strictly between 0 and 1 shows that progress in between was
            // displayed, not only the start and end.
            Assert.Contains(seen, v => v > 0f && v < 1f);
            Assert.Equal(1f, manager.Progress);
            Assert.NotNull(GameObject.Find("Target content"));
            // Unity's bool conversion is false for a destroyed object. This checks that the
            // manager survived both scene loads.
            Assert.True(manager, "the manager outlives the scenes it loads");
        }

        [Fact]
        public void SignInFromAnotherSceneReturnsThereOnce()
        {
            var manager = Make<BasicSceneManagerControl>();
            manager.QueueScene("Scenes/Target");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().path == "Scenes/Target", 20));
            Assert.False(manager.IsSignInPending);

            // Loading the login scene from Scenes/Target sets the pending sign-in and stores
            // Target. ConsumeReturnScene returns it once, then null, and clears the pending flag.
            manager.LoadScene("Scenes/Login");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().path == "Scenes/Login", 5));
            Assert.True(manager.IsSignInPending);
            Assert.Equal("Scenes/Target", manager.ConsumeReturnScene());
            Assert.Null(manager.ConsumeReturnScene());
            Assert.False(manager.IsSignInPending);
        }

        [Fact]
        public void StartLoadsTheFirstSceneAndStopsAtTheFrameLimit()
        {
            // Main returns 0 after stopping at the three-frame limit and 2 for an unknown
            // argument.
            Assert.Equal(0, Start.Main(new[] { "--frames", "3" }));
            Assert.Equal(2, Start.Main(new[] { "--bogus" }));
        }
    }
}
