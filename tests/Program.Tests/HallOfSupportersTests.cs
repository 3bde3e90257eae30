/*
 * These tests enter the Hall of Supporters from the lobby as a signed-in user. They check the hall
 * assistant's location context and its two tools through the chat window, the developer console's
 * port command, footstep sounds, scroll zoom and idle turning of the artifacts, and the scene's
 * cursor, start view, layers, overlay, light and one-time tip log. Enter is the shared first step:
 * it copies the chat UI files into streaming assets, puts a persistent token manager in place,
 * clicks the lobby's hall button and waits for the hall's assistant shell. Page reads the chat
 * page's text, or "" while there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IF.AI.Assistant.Abstractions.Context;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Chat.VuplexBridge.Scripts;
using IF.Unity.UI.Console.Scripts;
using Program.Scenes;
using Scenes.HallOfSupporters.Scripts;
using ToLibrary.Scripts;
using ToLibrary.UI.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>041: Scenes/HallOfSupporters entered from the lobby, its assistant and tools, and the ToLibrary helpers it holds.</summary>
    public class HallOfSupportersTests : SceneTest
    {
        /// <summary>Signed in as Alice, the lobby's "Hall of Supporters" button, then the hall's assistant started.</summary>
        private AssistantController Enter()
        {
            // Every file under the build output's Data/StreamingAssets/ChatUI is copied to the
            // same relative path under Application.dataPath, with its folders created first.
            // File.Copy without an overwrite flag throws if a copy is already there.
            var chat = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets", "ChatUI");
            foreach (var file in Directory.GetFiles(chat, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(Application.dataPath, "StreamingAssets", "ChatUI", Path.GetRelativePath(chat, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The token manager is kept across scene loads, so the hall still finds the signed-in
            // token after leaving the lobby.
            var go = new GameObject("TokenManager", typeof(TokenStorageControl), typeof(TokenManagerControl));
            Object.DontDestroyOnLoad(go);
            go.GetComponent<TokenManagerControl>().CloudDetails = new CloudDetails { Name = "stand-in", ApiUrl = StandIns.Api.Address };
            go.GetComponent<TokenStorageControl>().AccessToken =
                StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(60));
            Engine.LoadFirstScene("Scenes/Lobby");
            Engine.Run(2);
            Assert.StartsWith("clicked", Click("Lobby/Main/HallOfSupporters"));
            // The click only starts the load, so the test waits up to 300 frames for the hall to
            // become the active scene.
            Assert.True(Engine.RunUntil(() => ActiveScene == "Scenes/HallOfSupporters", 300), ActiveScene);
            var controller = Object.FindFirstObjectByType<AssistantController>();
            Assert.True(Engine.RunUntil(() => controller.Shell != null, 3000), "the hall's assistant did not start");
            return controller;
        }

        private static string Page() => Find("ChatPage")?.GetComponent<Text>()?.text ?? "";

        [Fact]
        public void TheHallsAssistantKnowsWhereItIsAndAnswersWithTheHallTools()
        {
            var controller = Enter();
            var applicator = Object.FindFirstObjectByType<ContextApplicatorControl>();
            // The artifact tag arrives after the shell starts, so the prompt is read once only
            // after that tag appears.
            Assert.True(Engine.RunUntil(() => ((IF.AI.Assistant.Core.Assistant)controller.Shell.Assistant).BuildSystemPrompt().Contains("[hall:artifact]"), 600));
            var prompt = ((IF.AI.Assistant.Core.Assistant)controller.Shell.Assistant).BuildSystemPrompt();
            Assert.Contains("[hall:room] ## Current Location: Hall of Supporters", prompt);
            // The tool list must name GetHallSummary directly followed by GetHallHistory.
            Assert.Matches("Tools you can call: .*GetHallSummary, GetHallHistory", prompt);
            // The hall is the innermost environmental context, and its menu offers an option keyed
            // "hall-history".
            Assert.Equal("Hall of Supporters", applicator.GetInnermostActiveProvider(ContextCategory.Environmental).FriendlyName);
            Assert.Contains(applicator.GetInnermostActiveProvider(ContextCategory.Environmental).GetMenuOptions(), o => o.Key == "hall-history");

            // The chat button opens the chat window, whose bridge must exist before chat commands
            // can reach the assistant.
            Click("Canvas/Chat");
            Assert.True(Engine.RunUntil(() => Object.FindFirstObjectByType<ChatWindowHost>().Bridge != null, 600));
            // Tools the approval map does not name (it names the hall's tools by their later, observatory names) ask first.
            ConsoleInput.Execute("chat Please GetHallSummary");
            // Each tool call waits for the approval panel and allows it, then waits for the tool's
            // reply on the chat page.
            Assert.True(Engine.RunUntil(() => Find("ToolApproval/Panel/Allow") != null, 3000), "no approval asked");
            Click("ToolApproval/Panel/Allow");
            Assert.True(Engine.RunUntil(() => Page().Contains("GetHallSummary says: Brutalist coming soon."), 3000), Page());
            ConsoleInput.Execute("chat And GetHallHistory");
            Assert.True(Engine.RunUntil(() => Find("ToolApproval/Panel/Allow") != null, 3000), "no approval asked");
            Click("ToolApproval/Panel/Allow");
            Assert.True(Engine.RunUntil(() => Page().Contains("GetHallHistory says: History repeats itself"), 3000), Page());
        }

        [Fact]
        public void PortArtifactsTakesTheAvatarThereWhileTheTransitionCameraFliesOver()
        {
            Enter();
            var armature = Object.FindFirstObjectByType<MovementSoundContreller>().transform;
            // Within two frames the armature stands at x 1, z 11. The transition camera replaces
            // the main camera, and a teleporter effect is attached. After 200 frames the effect is
            // gone.
            Assert.StartsWith("typed", ConsoleInput.Execute("type DeveloperConsole/Command port artifacts"));
            Engine.Run(2);
            Assert.Equal((1f, 11f), (armature.position.x, armature.position.z));
            Assert.True(GameObject.Find("TransitionCamera").GetComponent<Camera>().enabled);
            Assert.False(GameObject.Find("Main Camera").GetComponent<Camera>().enabled);
            Assert.NotNull(armature.Find("Teleporter(Clone)"));
            Engine.Run(200);
            Assert.Null(armature.Find("Teleporter(Clone)"));

            // An unknown port target writes an error naming the argument to the console output.
            ConsoleInput.Execute("type DeveloperConsole/Command port nowhere");
            Engine.Run(1);
            Assert.Contains("Unrecognized command or argument 'nowhere'", Find("DeveloperConsole/Output").GetComponent<Text>().text);
        }

        [Fact]
        public void WalkingSoundsStepsScrollZoomsAndIdleTurnsTheArtifacts()
        {
            Enter();
            var steps = Object.FindFirstObjectByType<MovementSoundContreller>().GetComponent<AudioSource>();
            var artifact = Object.FindFirstObjectByType<IdleRotationControl>().transform;
            // Holding W plays the Walk clip, adding Shift switches to Run, and releasing both
            // stops the footsteps within two frames.
            var w = Keyboard.current[Key.W];
            w.Press();
            Engine.Run(2);
            Assert.Equal(("Walk", true), (steps.clip.name, steps.isPlaying));
            Keyboard.current[Key.LeftShift].Press();
            Engine.Run(2);
            Assert.Equal(("Run", true), (steps.clip.name, steps.isPlaying));
            Keyboard.current[Key.LeftShift].Release();
            w.Release();
            Engine.Run(2);
            Assert.False(steps.isPlaying);

            var camera = Camera.main.transform;
            var z = camera.localPosition.z;
            System.Action scroll = null;
            // The handler unsubscribes itself, so the scroll value of 120 is set before exactly
            // one frame. That one scroll moves the camera's local z forward by 2, compared to
            // three decimals.
            scroll = () => { Engine.BeforeFrame -= scroll; Mouse.current.scroll.Set(new Vector2(0f, 120f)); };
            Engine.BeforeFrame += scroll;
            Engine.Run(1);
            Assert.Equal(z + 2f, camera.localPosition.z, 3);
            // The artifact starts unrotated and turns only after 660 quiet frames. A Space press
            // puts it back at identity within one frame.
            Assert.Equal(Quaternion.identity, artifact.localRotation);
            Engine.Run(11 * 60);
            Assert.NotEqual(Quaternion.identity, artifact.localRotation);
            Keyboard.current[Key.Space].Press();
            Engine.Run(1);
            Assert.Equal(Quaternion.identity, artifact.localRotation);
        }

        [Fact]
        public void TheHallSetsItsCursorStartViewLayersLightsOverlayAndLogsItsTipsOnce()
        {
            var logged = new List<string>();
            // The log handler is attached before Enter, so messages logged while the hall starts
            // are caught.
            Application.logMessageReceived += (m, _, _) => logged.Add(m);
            Enter();
            Assert.Equal("HallCursor", Cursor.texture.name);
            Assert.Equal(new Vector3(0f, 1.7f, -13f), Camera.main.transform.position);
            // Layer 8 must ignore collisions with layer 0.
            Assert.True(Physics.GetIgnoreLayerCollision(8, 0));
            Assert.Equal(new[] { "W", "A", "S", "D" }, Find("ActionOverlay/Buttons").GetComponentsInChildren<Text>().Select(t => t.text));
            // The four overlay buttons sit at x -90, -30, 30 and 90, labelled W, A, S and D in
            // that order.
            Assert.Equal(new[] { -90f, -30f, 30f, 90f }, Find("ActionOverlay/Buttons").GetComponentsInChildren<Button>().Select(b => b.transform.localPosition.x));
            var light = Object.FindFirstObjectByType<LightOscillatationControl>().GetComponent<Light>();
            Engine.Run(1);
            // The light's range follows 10 + sin(5t) × 0.75 at the current frame time. For
            // example, sin = 1 gives 10.75, compared to four decimals.
            Assert.Equal(10f + Mathf.Sin(Time.time * 5) * 0.75f, light.range, 4);

            // The start-message object removes itself within 1200 frames, and its walking tip is
            // logged exactly once.
            Assert.True(Engine.RunUntil(() => Object.FindFirstObjectByType<StartLogMessageControl>() == null, 1200));
            Assert.Single(logged, m => m.StartsWith("Walk with W A S D"));
        }
    }
}
