// Stand-in server data: the JSON files in ServerData/ (shipped beside the servers), merged by their top-level keys.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Servers;

/// <summary>
/// What the stand-ins answer from. Every <c>*.json</c> in the folder is read and its top-level keys merged,
/// so an API area ships its data in a file of its own; <see cref="Read{T}"/> gives a section as a typed value.
/// </summary>
public sealed class StandInData
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly JsonObject _root = new();
    private readonly Dictionary<string, object> _sections = new();

    public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, "ServerData");

    public static StandInData Load(string folder = null)
    {
        folder ??= DefaultFolder;
        var data = new StandInData();
        foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var node = JsonNode.Parse(File.ReadAllText(file), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })
                       as JsonObject ?? throw new InvalidDataException(file + " does not hold a JSON object.");
            foreach (var (key, value) in node.ToList())
            {
                if (data._root.ContainsKey(key)) throw new InvalidDataException($"'{key}' stands in more than one data file ({file}).");
                node.Remove(key);
                data._root[key] = value;
            }
        }
        return data;
    }

    /// <summary>The section <paramref name="key"/> as <typeparamref name="T"/> (read once, then shared); default when absent.</summary>
    public T Read<T>(string key)
    {
        lock (_sections)
        {
            if (_sections.TryGetValue(key, out var cached)) return (T)cached;
            var value = _root[key] is { } node ? node.Deserialize<T>(Json) : default;
            _sections[key] = value;
            return value;
        }
    }
}
