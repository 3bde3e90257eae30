/*
 * Checks the chat protocol pieces without the engine: a router that sends decoded page events to
 * registered commands, the user-input callback or a ready handler; the JSON shape of host events;
 * and a gate that decides when queued events may reach the page.
 */
using System.Collections.Generic;
using IF.Unity.Chat.Scripts;
using Xunit;

namespace Program.Tests
{
    public class ChatProtocolTests
    {
        [Fact]
        public void PageInputIsRoutedToCommandsOrTheAssistant()
        {
            var said = new List<string>();
            var ready = 0;
            var router = new InputRouter(said.Add, readyHandler: () => ready++);
            router.RegisterCommand("/Mute", args => said.Add("muted " + string.Join(",", args)), "Mute the voice");

            // The page sends "mute" with no slash and in lower case, yet it reaches the command
            // registered as "/Mute", so command lookup ignores both differences.
            Assert.True(router.TryRoute(ChatEventSerializer.Deserialize("{\"type\":\"CommandInput\",\"payload\":{\"command\":\"mute\",\"args\":[\"now\"]}}")));
            Assert.True(router.TryRoute(ChatEventSerializer.Deserialize("{\"type\":\"UserInput\",\"payload\":{\"text\":\"hello\"}}")));
            Assert.True(router.TryRoute(ChatEvent.Create(ChatEventType.Ready)));
            // An unknown command, or an event type the router has no handler for (OpenUrl here),
            // returns false and adds nothing to said.
            Assert.False(router.TryRoute(ChatEvent.Create(ChatEventType.CommandInput, new CommandInputPayload { Command = "/nope" })));
            Assert.False(router.TryRoute(ChatEvent.Create(ChatEventType.OpenUrl, new OpenUrlPayload { Url = "https://x.example" })));
            Assert.Equal(new[] { "muted now", "hello" }, said);
            Assert.Equal(1, ready);
            // The registered name is stored without its leading slash.
            Assert.Equal("Mute", Assert.Single(router.Commands).Name);
        }

        [Fact]
        public void HostEventsTravelAsCamelCaseWithoutNulls()
        {
            var json = ChatEventSerializer.Serialize(ChatEvent.Notice("Switched", "t1"));
            Assert.Contains("\"type\":\"Notice\"", json);
            Assert.Contains("\"message\":\"Switched\"", json);
            Assert.DoesNotContain("null", json);
            Assert.Equal("Switched", ChatEventSerializer.Deserialize(json).PayloadAs<NoticePayload>().Message);
        }

        /// <summary>
        /// Rows: with no load started nothing is delivered, even at 100; after a load started at 0
        /// without ready, delivery is held at 10 but allowed at 31, so the page's patience ends
        /// between those times; once ready, delivery is immediate.
        /// </summary>
        [Theory]
        [InlineData(false, false, 100, false)]
        [InlineData(true, false, 10, false)]
        [InlineData(true, false, 31, true)]
        [InlineData(true, true, 1, true)]
        public void QueuedEventsWaitForThePageOrItsPatience(bool loadStarted, bool ready, double at, bool delivers)
        {
            var gate = new PageGate();
            if (loadStarted) gate.LoadStarted(0);
            if (ready) gate.PageReady();
            Assert.Equal(delivers, gate.CanDeliver(at));
            // GaveUpWaiting is expected only when delivery came from patience running out, never
            // when the page reported ready.
            Assert.Equal(loadStarted && !ready && delivers, gate.GaveUpWaiting);
        }
    }
}
