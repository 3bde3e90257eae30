/*
 * Drives the grid scene's developer console through ConsoleInput and checks what each command
 * changes: preference commands alter the saved preferences, skybox and demo-mode commands alter
 * the rendered scene, replay commands publish requests on the bus, and the assistant's system
 * prompt follows a sensor's position. Most tests call Open first, which keeps the preferences
 * component that later assertions read. Run then clears the console's output text and waits until
 * a command writes into it, so each result is that command's output alone. The replay test
 * declares and binds its own queue before Open so requests are captured from the first command
 * onward. The chart test calls its tool directly, without a scene.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions.Context;
using IF.APM.Analytics.Messages;
using IF.APM.Client.Direct.Receiver;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Console.Scripts;
using Program.Scenes;
using RabbitMQ.Client;
using Scenes.Grid.Scenes.Scripts.Assistant.Tools;
using Servers.Bus;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>041 in Scenes/Grid: the developer console's commands, the location contexts, the chart list.</summary>
    public class GridConsoleTests : EngineTest
    {
        /// <summary>
        /// Set by Open and read after each command to see what the command saved.
        /// </summary>
        private PreferencesManagerControl _preferences;

        /// <summary>A signed-in session with the Checkout grid picked, then Scenes/Grid loaded.</summary>
        private void Open()
        {
            // Keeps the preferences component returned by the session for this grid id.
            _preferences = GridSession.Open(new Guid("9c3e1f20-2222-4d6a-b7c8-000000000001"));
            // Runs two frames after the scene loads, before any command is typed.
            Engine.Run(2);
        }

        /// <summary>Types the line into the console and waits for what the command wrote.</summary>
        private static string Run(string line, int frames = 600)
        {
            // The output Text is looked up on every call rather than cached.
            var output = ConsoleInput.Find("DeveloperConsole/Output").GetComponent<Text>();
            // Cleared first, so the wait below ends on this command's output and not on text left
            // by an earlier one.
            output.text = "";
            // The typing command itself replies with a line starting with "typed"; any other reply
            // fails the test here, before any waiting.
            Assert.StartsWith("typed", ConsoleInput.Execute("type DeveloperConsole/Command " + line));
            // Waits up to the given number of frames (600 by default) for any text; if none
            // arrives, the empty string is returned and the caller's assertion fails.
            Engine.RunUntil(() => output.text.Length > 0, frames);
            return output.text;
        }

        /// <summary>
        /// Each case pairs a command line with its exact reply, and the switch below uses the same
        /// line to pick what must hold afterwards. Bad input falls back: "maybe" reads as false,
        /// "soon" as 10 seconds, and a missing argument must leave every preference unchanged.
        /// </summary>
        [Theory]
        [InlineData("toggle trace-blocks-visible", "Trace blocks will not be visible on the grid.")]
        [InlineData("toggle log-blocks-visible", "Log blocks will not be visible on the grid.")]
        [InlineData("set sticky-error-blocks true", "Error blocks will stick to the grid.")]
        [InlineData("set sticky-error-blocks maybe", "Error blocks will not stick to the grid.")]
        [InlineData("set min-stack-duration 30", "Minimum duration for blocks on the grid set to 30 seconds.")]
        [InlineData("set min-stack-duration soon", "Minimum duration for blocks on the grid set to 10 seconds.")]
        [InlineData("set sticky-error-blocks", "The [true/false] field is required.")]
        public void PreferenceCommandsChangeAndSaveThePreferences(string line, string said)
        {
            Open();
            // Serializes every member, public fields included, so the missing-argument case can
            // compare the JSON before and after.
            var before = JsonSerializer.Serialize(_preferences.Value, new JsonSerializerOptions { IncludeFields = true });
            Assert.Equal(said, Run(line));
            var value = _preferences.Value;
            // The toggle cases pass only when the flag is false after the command; for example,
            // "toggle trace-blocks-visible" needs TraceBlocksVisible to have started true in a
            // fresh session.
            Assert.Equal(line switch
            {
                "toggle trace-blocks-visible" => !value.TraceBlocksVisible,
                "toggle log-blocks-visible" => !value.LogBlocksVisible,
                "set sticky-error-blocks true" => value.StickyErrorBlocks,
                "set sticky-error-blocks maybe" => !value.StickyErrorBlocks,
                "set min-stack-duration 30" => value.MinimumStackDurationSeconds == 30,
                "set min-stack-duration soon" => value.MinimumStackDurationSeconds == 10,
                _ => before == JsonSerializer.Serialize(value, new JsonSerializerOptions { IncludeFields = true }),
            }, true);
        }

        [Fact]
        public void SkyboxAndDemoModeCommands()
        {
            Open();
            // A fresh session starts on the night skybox. Index 2 is both saved in the preferences
            // and applied to RenderSettings as the day skybox.
            Assert.Equal("Skybox Night", RenderSettings.skybox.name);
            Assert.Equal("Skybox set", Run("set skybox 2"));
            Assert.Equal((2, "Skybox Day"), (_preferences.Value.SkyBox, RenderSettings.skybox.name));
            // An out-of-range index (9) sets both the preference and the skybox back to index 0,
            // the night one. The reply is not checked.
            Run("set skybox 9");
            Assert.Equal((0, "Skybox Night"), (_preferences.Value.SkyBox, RenderSettings.skybox.name));

            // After the reload this reference compares equal to null, because Unity's equality
            // operator treats destroyed objects as null.
            var console = Object.FindFirstObjectByType<ConsoleApplicationControl>();
            // Typed without Run, so no reply is awaited; the preference is checked at once, and
            // then the reload is awaited.
            ConsoleInput.Execute("type DeveloperConsole/Command toggle demo-mode");
            Assert.True(_preferences.Value.DemoMode);
            // The reload counts as done once the old console is destroyed and a new one exists,
            // within 300 frames.
            Assert.True(Engine.RunUntil(() => console == null && Object.FindFirstObjectByType<ConsoleApplicationControl>() != null, 300), "the grid was not reloaded");
            Assert.Equal("Scenes/Grid", SceneManager.GetActiveScene().path);
        }

        [Fact]
        public async Task ReplayCommandsAskTheBusToResendTheirWindowOnAFreshReplyKey()
        {
            // Cleared because the test disconnects the receiver itself near the end.
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            // Starts the bus proxy on port 5083; await using disposes it when the test ends.
            await using var proxy = await BusProxyServer.StartAsync(new BusProxyOptions { Port = 5083 });
            using var connection = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            using var channel = await connection.CreateChannelAsync();
            // RabbitMQ refuses to declare an existing exchange with different arguments, so these
            // must match the exchange's existing settings.
            await channel.ExchangeDeclareAsync("apm.telemetry", "topic", durable: true, autoDelete: false);
            // A server-named queue that is non-durable, exclusive to this connection and
            // auto-deleted.
            var queue = (await channel.QueueDeclareAsync("", false, true, true)).QueueName;
            // The routing key is the request message's full type name, so only replay requests
            // reach the queue.
            await channel.QueueBindAsync(queue, "apm.telemetry", typeof(ReplayRequestMessage).FullName);

            Open();
            var receiver = Object.FindFirstObjectByType<DiagnosticsReceiverControl>();
            // Replay commands need a live receiver connection; up to 2000 frames are allowed for
            // it.
            Assert.True(Engine.RunUntil(() => receiver.Connection != null, 2000), "not connected");

            // Runs one command, then takes a single message off the queue with auto-ack.
            // BasicGetAsync returns null on an empty queue, so a request that has not arrived
            // fails the NotNull check instead of being waited for.
            async Task<ReplayRequestMessage> Requested(string line)
            {
                Assert.Equal("Replay request submitted.", Run(line));
                var got = await channel.BasicGetAsync(queue, true);
                Assert.NotNull(got);
                // The body is read back as UTF-8 JSON with Newtonsoft.Json.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ReplayRequestMessage>(Encoding.UTF8.GetString(got.Body.ToArray()));
            }

            var last60 = await Requested("replay last60s");
            // The window is exactly 60 seconds long, and its end must lie within the last 30
            // seconds of the current UTC time.
            Assert.Equal(TimeSpan.FromSeconds(60), last60.EndDateTime - last60.BeginDateTime);
            Assert.InRange(DateTime.UtcNow - last60.EndDateTime.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromSeconds(30));
            var last5 = await Requested("replay last5m");
            Assert.Equal(TimeSpan.FromMinutes(5), last5.EndDateTime - last5.BeginDateTime);
            // Each request carries its own reply key, so these two consecutive windows must not
            // share one.
            Assert.NotEqual(last60.ReplyToRoutingKey, last5.ReplyToRoutingKey);
            // Both bounds are compared after ToUniversalTime, so the check holds whatever DateTime
            // Kind the deserializer assigns.
            var period = await Requested("replay period 2020-11-05T13:45:30Z 2020-11-05T13:50:30Z");
            Assert.Equal((new DateTime(2020, 11, 5, 13, 45, 30), new DateTime(2020, 11, 5, 13, 50, 30)),
                (period.BeginDateTime.ToUniversalTime(), period.EndDateTime.ToUniversalTime()));
            // The reply key parses as a GUID.
            Assert.True(Guid.TryParse(period.ReplyToRoutingKey, out _));
            // A missing begin argument is refused with the required-field message.
            Assert.Equal("The begin field is required.", Run("replay period"));
            receiver.Disconnect();
            // With the receiver disconnected, the reply starts with this prefix followed by the
            // error text.
            Assert.StartsWith("Failed to send replay request: ", Run("replay last5m"));
        }

        [Fact]
        public void TheAssistantIsToldItIsInTheGridAndInThePortalRoomNearTheCorePortals()
        {
            Open();
            var applicator = Object.FindFirstObjectByType<ContextApplicatorControl>();
            var controller = Object.FindFirstObjectByType<AssistantController>();
            // Returns an empty string until the shell exists, so the waits can poll before the
            // assistant is created. The cast to the concrete Assistant gives access to
            // BuildSystemPrompt.
            string Prompt() => controller.Shell == null ? "" : ((IF.AI.Assistant.Core.Assistant)controller.Shell.Assistant).BuildSystemPrompt();
            // Waits up to 3000 frames for the grid state section; if the wait fails, the last
            // prompt is shown as the message.
            Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:state]"), 3000), Prompt());
            Assert.Contains("**Connection:** Disconnected", Prompt());
            Assert.Contains(applicator.GetActiveProviders(ContextCategory.Environmental), p => p.FriendlyName == "The Grid");

            // In this test, moving this sensor's transform is what changes the location context.
            var sensor = Object.FindFirstObjectByType<global::Scenes.Grid.Scenes.Process.Scripts.ConsumableBlockFocusControl>().transform;
            var away = sensor.position;
            // At the portal hub's center, the portal room becomes the innermost environmental
            // provider and its section appears in the prompt.
            sensor.position = GridScene.PortalHub.center;
            Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:portal-room] ## Current Location: Portal Room"), 600), Prompt());
            Assert.Equal("Portal Room", applicator.GetInnermostActiveProvider(ContextCategory.Environmental).FriendlyName);
            // Restoring the old position must drop the portal-room section again within 600
            // frames.
            sensor.position = away;
            Assert.True(Engine.RunUntil(() => !Prompt().Contains("[grid:portal-room]"), 600), Prompt());
        }

        [Fact]
        public async Task AvailableChartsListsThePreconfiguredChartsWithTheirIds()
        {
            var tool = new GetAvailableChartsTool();
            var result = await tool.ExecuteAsync(new IF.AI.Assistant.Abstractions.EmptyParameters());
            // The result value's text is a JSON array of chart objects.
            var charts = JsonDocument.Parse(result.Value.ToString()).RootElement.EnumerateArray().ToList();
            Assert.Contains(charts, c => c.GetProperty("Title").GetString() == "Requests per minute" && c.GetProperty("Query").GetString().Contains("traces_span_metrics"));
            // Every chart's Type must be one of these seven kinds.
            Assert.All(charts, c => Assert.Contains(c.GetProperty("Type").GetString(), new[] { "sparkline", "scalar", "gauge", "donut", "area", "flat-bar", "table" }));
            // Ids are unique: the number of distinct Ids equals the number of charts.
            Assert.Equal(charts.Count, charts.Select(c => c.GetProperty("Id").GetGuid()).Distinct().Count());
            Assert.Equal("Listed available charts", tool.GetActionSummary(null, result).Description);
        }
    }
}
