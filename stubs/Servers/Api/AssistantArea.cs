// APM API stand-in, assistant area: chat (whole or streamed) through a stand-in model, speech to text and back, the
// voice catalog and the user's global preferences. The stand-in model answers a turn from the request alone: a
// prompt naming one of the client's tools gets a call of that tool (the longest name that occurs; arguments: the
// first {...} in the prompt); once the history ends with that tool's result, the reply reports it; anything else is
// answered in a plain sentence.
// Every chat answer carries the instance's energy (X-Energy-State/Level/Resets-At); spent energy answers 429.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Servers.Api;

public sealed class AssistantArea : IApiArea
{
    public const string Model = "standin-model";
    /// <summary>Per instance, the energy left since its first chat (the enter-instance answer reports it too).</summary>
    public static readonly ConcurrentDictionary<Guid, (int Level, DateTimeOffset? ResetsAt)> LiveEnergy = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _preferences = new();

    public void Map(RouteGroupBuilder api, StandInData data)
    {
        var store = new GridStore(data);
        var perChat = data.Read<int?>("energyPerChat") ?? 1;
        var resetMinutes = data.Read<int?>("energyResetMinutes") ?? 15;

        (AssistantTiers Tiers, EnergyData Energy)? Instance(Guid id, string subject)
        {
            var grid = store.Grids.FirstOrDefault(g => (g.InstanceId ?? g.SecondaryId) == id);
            if (grid != null) return store.MayAccess(subject, grid) ? (grid.Assistant, grid.Energy) : null;
            var space = store.Spaces.FirstOrDefault(s => (s.InstanceId ?? s.SecondaryId) == id);
            return space == null ? null : (space.Assistant, space.Energy);
        }

        async Task<IResult> Chat(HttpContext http, Guid instance, bool stream)
        {
            if (Instance(instance, ApiCaller.Of(http).Subject) is not { Tiers: not null } found)
                return ApiServer.Problem(403, "This instance has no assistant for you.");
            var (level, resetsAt) = LiveEnergy.AddOrUpdate(instance, _ => (found.Energy?.Level ?? 100, null), (_, e) =>
                e.ResetsAt is { } at && at <= DateTimeOffset.UtcNow ? (100, null) : e);
            if (level <= 0)
            {
                Energy(http, 0, resetsAt);
                return ApiServer.Problem(429, "The assistant's energy is spent until it replenishes.");
            }
            level = Math.Max(0, level - perChat);
            resetsAt = level == 0 ? DateTimeOffset.UtcNow.AddMinutes(resetMinutes) : resetsAt;
            LiveEnergy[instance] = (level, resetsAt);
            Energy(http, level, resetsAt);

            var request = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
            var (content, calls) = Answer(request);
            var usage = new { promptTokens = Words(request.ToJsonString()), completionTokens = Words(content), totalTokens = Words(request.ToJsonString()) + Words(content) };
            if (!stream) return Results.Json(new { content, model = Model, toolCalls = calls, usage }, StandInData.Json);

            http.Response.ContentType = "text/event-stream";
            foreach (var word in content.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select((w, i) => i == 0 ? w : " " + w))
                await Event(http, new { type = "token", text = word });
            if (calls.Count > 0) await Event(http, new { type = "tool_calls", toolCalls = calls });
            await Event(http, new { type = "done", model = Model, usage });
            return Results.Empty;
        }

        api.MapPost("/instances/{instance:guid}/assistant/chat", (HttpContext http, Guid instance) => Chat(http, instance, false));
        api.MapPost("/instances/{instance:guid}/assistant/chat/stream", (HttpContext http, Guid instance) => Chat(http, instance, true));

        api.MapPost("/instances/{instance:guid}/assistant/speech/recognize", async (HttpContext http, Guid instance) =>
        {
            if (Instance(instance, ApiCaller.Of(http).Subject) is not { Tiers: not null }) return ApiServer.Problem(403, "This instance has no assistant for you.");
            if (!http.Request.HasFormContentType || (await http.Request.ReadFormAsync()).Files.GetFile("audio") is not { } file)
                return ApiServer.Problem(400, "Send the audio as the multipart field 'audio'.");
            using var audio = new MemoryStream();
            await file.CopyToAsync(audio);
            return Results.Json(new { transcript = Transcribe(audio.ToArray()) }, StandInData.Json);
        }).DisableAntiforgery();

        api.MapPost("/instances/{instance:guid}/assistant/speech/synthesize", (HttpContext http, Guid instance, SynthesizeBody body) =>
            Instance(instance, ApiCaller.Of(http).Subject) is not { Tiers: not null } ? ApiServer.Problem(403, "Speech is not available here.")
            : string.IsNullOrWhiteSpace(body?.Text) ? ApiServer.Problem(400, "text is required.")
            : Results.File(Tone(body.Text, VoiceIds().IndexOf(body.Voice ?? Preferences(http).GetValueOrDefault("preferred_voice"))), "audio/wav"));

        api.MapGet("/assistant/voices", () => Results.Json(new { voices = data.Read<JsonArray>("voices") }, StandInData.Json));

        List<string> VoiceIds() => (data.Read<JsonArray>("voices") ?? new JsonArray()).Select(v => v?["ifId"]?.ToString()).ToList();

        ConcurrentDictionary<string, string> Preferences(HttpContext http) => _preferences.GetOrAdd(ApiCaller.Of(http).Subject,
            _ => new ConcurrentDictionary<string, string>(data.Read<Dictionary<string, string>>("globalPreferences") ?? new()));

        api.MapGet("/preferences/global", (HttpContext http, string key) => Results.Json(new
        {
            preferences = Preferences(http).Where(p => key == null || p.Key == key).ToDictionary(p => p.Key, p => new { value = p.Value })
        }, StandInData.Json));

        api.MapPut("/preferences/global", (HttpContext http, PreferencesBody body) =>
        {
            var voices = VoiceIds();
            var values = body?.Preferences ?? new();
            var accepted = values.Count > 0 && values.All(p => !string.IsNullOrWhiteSpace(p.Value) && (p.Key != "preferred_voice" || voices.Contains(p.Value)));
            if (accepted) foreach (var (k, v) in values) Preferences(http)[k] = v;
            return Results.Json(new { success = accepted }, StandInData.Json);
        });
    }

    /// <summary>The instance's energy now: the level its chats left (until it replenishes), else the configured one.</summary>
    public static EnergyData Live(Guid instance, EnergyData configured)
    {
        if (!LiveEnergy.TryGetValue(instance, out var e)) return configured;
        var level = e.ResetsAt <= DateTimeOffset.UtcNow ? 100 : e.Level;
        return new EnergyData { State = State(level), Level = level };
    }

    private static string State(int level) => level <= 0 ? "Exhausted" : level > 50 ? "Rested" : "Normal";

    private static void Energy(HttpContext http, int level, DateTimeOffset? resetsAt)
    {
        http.Response.Headers["X-Energy-State"] = State(level);
        http.Response.Headers["X-Energy-Level"] = level.ToString();
        if (resetsAt is { } at) http.Response.Headers["X-Energy-Resets-At"] = at.ToString("O");
    }

    /// <summary>The stand-in model's answer to one request (see the file's head).</summary>
    public static (string Content, List<object> Calls) Answer(JsonObject request)
    {
        var prompt = request["prompt"]?.ToString() ?? "";
        var tools = (request["clientTools"] as JsonArray ?? new JsonArray()).Select(t => t?["name"]?.ToString()).Where(n => n != null).ToList();
        var history = request["history"] as JsonArray ?? new JsonArray();
        var last = history.LastOrDefault();
        if (last?["role"]?.ToString() == "tool")
        {
            var called = history.Select(m => m?["toolCalls"] as JsonArray).Where(c => c != null).SelectMany(c => c)
                .FirstOrDefault(c => c?["id"]?.ToString() == last["toolCallId"]?.ToString())?["name"]?.ToString() ?? "the tool";
            return ($"{called} says: {last["content"]}", new List<object>());
        }
        var named = request["toolChoice"]?.ToString() == "None" ? null
            : tools.Where(t => prompt.Contains(t, StringComparison.OrdinalIgnoreCase)).MaxBy(t => t.Length)
              ?? tools.Where(t => t.Contains('-') && prompt.Contains(t[(t.LastIndexOf('-') + 1)..], StringComparison.OrdinalIgnoreCase)).MaxBy(t => t.Length - t.LastIndexOf('-'));
        if (named != null)
        {
            int open = prompt.IndexOf('{'), close = prompt.LastIndexOf('}');
            var arguments = open >= 0 && close > open ? prompt[open..(close + 1)] : "{}";
            return ("", new List<object> { new { id = "call_" + Guid.NewGuid().ToString("N")[..8], name = named, arguments } });
        }
        return (string.IsNullOrWhiteSpace(prompt) ? "I am here." : $"You said: {prompt.Trim()}", new List<object>());
    }

    private static int Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    private static async Task Event(HttpContext http, object value)
    {
        await http.Response.WriteAsync("data: " + JsonSerializer.Serialize(value, StandInData.Json) + "\n\n");
        await http.Response.Body.FlushAsync();
    }

    /// <summary>"(n.n seconds of speech)" for a 16-bit PCM WAV holding sound; "" for silence or anything else.</summary>
    private static string Transcribe(byte[] wav)
    {
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return "";
        var rate = BitConverter.ToInt32(wav, 24);
        var channels = Math.Max((short)1, BitConverter.ToInt16(wav, 22));
        var loud = 0;
        for (var i = 44; i + 1 < wav.Length; i += 2) if (Math.Abs(BitConverter.ToInt16(wav, i) / 32768f) > 0.05f) loud++;
        return loud == 0 || rate <= 0 ? "" : $"({loud / (double)(rate * channels):0.0} seconds of speech)";
    }

    /// <summary>A tone 110 Hz higher per place of the voice in the list (440 Hz for the first or an unknown one), 16 kHz
    /// mono 16-bit PCM, a fifth of a second per word (at most 10 s).</summary>
    private static byte[] Tone(string text, int voice)
    {
        const int rate = 16000;
        var samples = (int)(rate * Math.Min(10.0, 0.2 * Math.Max(1, Words(text))));
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        for (var i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * (440 + 110 * Math.Max(0, voice)) * i / rate) * 8000));
        w.Flush();
        return stream.ToArray();
    }

    public sealed class SynthesizeBody { public string Text { get; set; } public string Voice { get; set; } }
    public sealed class PreferencesBody { public Dictionary<string, string> Preferences { get; set; } }
}
