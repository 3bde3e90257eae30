// Stand-in for the script of the chat page (StreamingAssets/ChatUI/index.html) inside the stand-in web view: when a
// web view loads that page and the file is there, the page says Ready, a console line "chat <text>" is what the user
// types into its composer ("/name args" is a command), and what the host posts is written into the page's transcript
// (a Text under the web view, seen with "show"; finished replies also go to standard output). The http(s) addresses in
// a reply are links: "link <part of the address>" clicks the newest one that holds it ("link": the newest), and the page
// asks the host to open it (OpenUrl).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Vuplex.WebView
{
    internal static class ChatPage
    {
        private const string Entry = "ChatUI/index.html";
        private static readonly Regex Link = new Regex(@"https?://[^\s<>()""']*[^\s<>()""'.,;:!?]");

        public static void Open(CanvasWebViewPrefab.StandInWebView view, string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile
                || !uri.LocalPath.Replace('\\', '/').EndsWith(Entry, StringComparison.OrdinalIgnoreCase) || !File.Exists(uri.LocalPath))
                return;
            var lines = new List<string>();
            var links = new List<string>();
            var current = "";
            var text = new GameObject("ChatPage", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.transform.SetParent(view.Prefab.transform, false);
            void Show() => text.text = string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 12)).Append(current).Where(l => l.Length > 0));

            view.MessagePosted += json =>
            {
                var evt = JsonNode.Parse(json);
                var payload = evt?["payload"];
                string Field(string name) => payload?[name]?.ToString();
                switch (evt?["type"]?.ToString())
                {
                    case "UserEcho": lines.Add("You: " + Field("text")); break;
                    case "StreamingToken": current += Field("text"); break;
                    case "StreamingEnd":
                        var reply = Field("fullText") ?? current;
                        lines.Add(reply);
                        links.AddRange(Link.Matches(reply).Select(m => m.Value));
                        current = "";
                        Console.WriteLine("[Chat] " + reply);
                        break;
                    case "ToolCallStart": lines.Add("[tool " + Field("name") + "]"); break;
                    case "ToolCallEnd": lines.Add("[tool " + Field("name") + (Field("success") == "false" ? " failed]" : " done]")); break;
                    case "Notice": lines.Add("(" + Field("message") + ")"); break;
                    case "Error": lines.Add("Error: " + Field("message")); Console.WriteLine("[Chat] Error: " + Field("message")); break;
                    case "SessionInfo": lines.Add("— " + Field("displayName") + " —"); break;
                    default: return;
                }
                Show();
            };

            ConsoleInput.Commands["chat"] = typed =>
            {
                if (view.Prefab == null) return "the chat page is closed";
                if (typed.StartsWith("/"))
                {
                    var words = typed.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    view.Emit(Message("CommandInput", new { command = words.FirstOrDefault() ?? "", args = words.Skip(1).ToArray() }));
                }
                else
                {
                    view.Emit(Message("UserInput", new { text = typed }));
                }
                return "sent to the chat";
            };
            ConsoleInput.Commands["link"] = part =>
            {
                if (view.Prefab == null) return "the chat page is closed";
                var url = links.LastOrDefault(l => l.Contains(part, StringComparison.OrdinalIgnoreCase));
                if (url == null) return "no link" + (part.Length > 0 ? " with " + part : "") + " on the chat page";
                view.Emit(Message("OpenUrl", new { url }));
                return "clicked " + url;
            };
            view.Emit(Message("Ready", null));
        }

        private static string Message(string type, object payload)
            => JsonSerializer.Serialize(new { type, payload, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }
}
