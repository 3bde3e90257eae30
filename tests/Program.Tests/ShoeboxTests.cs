/*
 * Drives the three Shoebox assistant tools (make, run and share) against a function that records
 * each posted URL and returns a fixed JSON reply for each path. The tools share one
 * ShoeboxToolContext whose session keeps the current diagram and shoebox id between calls, so make
 * comes before run and share. The tests check the tools' messages, the order of requests, refused
 * redraws, and how service errors and an empty session surface as failed results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.Shoebox;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests
{
    public class ShoeboxTests
    {
        private readonly List<string> _posted = new List<string>();

        /// <summary>The service side: answers each path as the Shoebox service does.</summary>
        private Task<string> Service(string url, string json, System.Threading.CancellationToken ct)
        {
            _posted.Add(url);
            var body = JObject.Parse(json);
            var path = url.Substring("https://bin.test".Length);
            string reply = path.StartsWith("/topology/parse") ? "{\"entryPoint\":\"web\",\"services\":[\"web\",\"db\"],\"cycles\":[],\"notes\":[]}"
                : path == "/shoebox" ? "{\"shoeboxId\":\"sb1\"}"
                : path.StartsWith("/run") ? "{\"runIndex\":" + body["runIndex"] + ",\"spans\":2,\"errors\":0,\"durationMs\":5}"
                : path == "/share" ? "{\"url\":\"https://shoebox.example/s/sb1\",\"tooLongForSomeClients\":true,\"hint\":\"Shorten it.\"}"
                : "{\"error\":\"unknown path\"}";
            return Task.FromResult(reply);
        }

        [Fact]
        public async Task MakeRunAndShareAShoebox()
        {
            // The base address ends in a slash, yet the recorded paths below show no doubled
            // slash.
            var context = new ShoeboxToolContext(new ShoeboxSession(), Service, "https://bin.test/");
            ITool make = new MakeShoeboxTool(context), run = new RunShoeboxTool(context), share = new ShareShoeboxTool(context);

            // The mermaid fence and trailing whitespace are removed before the diagram is stored.
            var made = await make.ExecuteAsync(new MakeShoeboxParameters { Diagram = "```mermaid\ngraph LR\n web --> db \n```" });
            Assert.Contains("entry point web, 2 service(s), no cycles", made.Value.ToString());
            Assert.Equal("graph LR\n web --> db", context.Session.Diagram);
            // Resubmitting the same diagram reports it unchanged and posts nothing, so parse and
            // shoebox each appear only once below.
            Assert.Contains("unchanged", (await make.ExecuteAsync(new MakeShoeboxParameters { Diagram = "graph LR\n web --> db" })).Value.ToString());

            // Times = 2 posts two runs, and the summary is built from the last reply, whose
            // runIndex is 2.
            var ran = await run.ExecuteAsync(new RunShoeboxParameters { Times = 2 });
            Assert.Equal("Fired 2 times. Last run: run 2: 2 span(s), 0 error(s), 5 ms.", ran.Value);
            var shared = await share.ExecuteAsync(new EmptyParameters());
            // tooLongForSomeClients in the reply adds a note after the URL.
            Assert.StartsWith("https://shoebox.example/s/sb1 NOTE: this link is long", shared.Value.ToString());
            Assert.Equal(new[] { "/topology/parse", "/shoebox", "/run?shoeboxId=sb1", "/run?shoeboxId=sb1", "/share" },
                _posted.ConvertAll(u => u.Substring("https://bin.test".Length)));
        }

        [Fact]
        public async Task RedrawsWithoutRunsAreRefusedAndServiceErrorsReported()
        {
            var context = new ShoeboxToolContext(new ShoeboxSession(), Service, "https://bin.test");
            var make = new MakeShoeboxTool(context);
            await make.ExecuteAsync(new MakeShoeboxParameters { Diagram = "graph LR\na-->b" });
            await make.ExecuteAsync(new MakeShoeboxParameters { Diagram = "graph LR\na-->c" });
            // One replacement diagram is allowed before any run; a second replacement without a
            // run is refused, and the stored diagram stays a-->c.
            Assert.StartsWith("NOT LOADED.", (await make.ExecuteAsync(new MakeShoeboxParameters { Diagram = "graph LR\na-->d" })).Value.ToString());
            Assert.Equal("graph LR\na-->c", context.Session.Diagram);

            // Every reply is an error object, and its message becomes the failed result's Error.
            var failing = new ShoeboxToolContext(new ShoeboxSession(), (u, j, c) => Task.FromResult("{\"error\":\"diagram too big\"}"), "https://bin.test");
            var result = await new MakeShoeboxTool(failing).ExecuteAsync(new MakeShoeboxParameters { Diagram = "graph LR\na-->b" });
            Assert.False(result.IsSuccess);
            Assert.Contains("diagram too big", result.Error);
            // Sharing from a session where no shoebox was made fails.
            Assert.False((await new ShareShoeboxTool(new ShoeboxToolContext(new ShoeboxSession(), Service, "x")).ExecuteAsync(new EmptyParameters())).IsSuccess);
        }
    }
}
