using System.Threading;
using System.Threading.Tasks;

namespace IF.Shoebox
{
    /// <summary>
    /// POST used by the Shoebox tools.
    /// </summary>
    public delegate Task<string> ShoeboxPost(string url, string json, CancellationToken cancellationToken);
}

namespace IF.Shoebox
{
    /// <summary>
    /// What the Shoebox tools share: the session and the service they post to (base URL + path through the delegate).
    /// Service replies: /topology/parse → {entryPoint, services[], cycles[], notes[]}; /shoebox → {shoeboxId};
    /// /run → {runIndex, spans, errors, durationMs}; /share → {url, tooLongForSomeClients, hint}; failures → {error}.
    /// </summary>
    public sealed class ShoeboxToolContext
    {
        private readonly ShoeboxPost _post;
        private readonly string _baseUrl;

        public ShoeboxToolContext(ShoeboxSession session, ShoeboxPost post, string baseUrl)
        {
            Session = session ?? throw new System.ArgumentNullException(nameof(session));
            _post = post ?? throw new System.ArgumentNullException(nameof(post));
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
        }

        public ShoeboxSession Session { get; }

        /// <summary>Posts and returns the reply body; an empty reply or one carrying "error" throws with that text.</summary>
        public async Task<string> PostAsync(string path, string json, CancellationToken cancellationToken)
        {
            var reply = await _post(_baseUrl + path, json, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(reply)) throw new System.InvalidOperationException("The Shoebox service sent no reply to " + path + ".");
            Newtonsoft.Json.Linq.JObject parsed;
            try { parsed = Newtonsoft.Json.Linq.JObject.Parse(reply); }
            catch (Newtonsoft.Json.JsonException) { throw new System.InvalidOperationException("The Shoebox service replied with something that is not JSON: " + Clip(reply)); }
            var error = parsed.Value<string>("error");
            if (!string.IsNullOrEmpty(error)) throw new System.InvalidOperationException("The Shoebox service refused: " + error);
            return reply;
        }

        /// <summary>The shoebox this session runs in, created on first use.</summary>
        public async Task<string> EnsureShoeboxIdAsync(CancellationToken cancellationToken)
        {
            if (Session.HasShoeboxId) return Session.ShoeboxId;
            var json = await PostAsync("/shoebox", new Newtonsoft.Json.Linq.JObject { ["diagram"] = Session.Diagram }.ToString(), cancellationToken).ConfigureAwait(false);
            var id = Newtonsoft.Json.Linq.JObject.Parse(json).Value<string>("shoeboxId");
            if (string.IsNullOrEmpty(id)) throw new System.InvalidOperationException("The Shoebox service gave no shoebox id.");
            Session.ShoeboxId = id;
            return id;
        }

        public static string SummariseParse(string json)
        {
            var o = Newtonsoft.Json.Linq.JObject.Parse(json);
            var services = o["services"] as Newtonsoft.Json.Linq.JArray;
            var cycles = o["cycles"] as Newtonsoft.Json.Linq.JArray;
            var notes = o["notes"] as Newtonsoft.Json.Linq.JArray;
            return $"entry point {o.Value<string>("entryPoint") ?? "(none)"}, {services?.Count ?? 0} service(s)"
                   + (cycles?.Count > 0 ? $", {cycles.Count} cycle(s): {string.Join("; ", cycles)}" : ", no cycles")
                   + (notes?.Count > 0 ? ". Notes: " + string.Join(" ", notes) : ".");
        }

        public static string SummariseRun(string json)
        {
            var o = Newtonsoft.Json.Linq.JObject.Parse(json);
            return $"run {o.Value<int?>("runIndex") ?? 0}: {o.Value<int?>("spans") ?? 0} span(s), {o.Value<int?>("errors") ?? 0} error(s), {o.Value<int?>("durationMs") ?? 0} ms.";
        }

        private static string Clip(string text) => text.Length > 200 ? text.Substring(0, 200) + "…" : text;
    }
}
