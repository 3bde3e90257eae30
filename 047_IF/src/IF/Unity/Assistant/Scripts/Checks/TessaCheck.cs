using System.Collections.Generic;
using Newtonsoft.Json;

namespace IF.Unity.Assistant.Scripts.Checks;

/// <summary>
/// One scripted check: the messages to send and the expectations for the assistant's replies.
/// </summary>
public sealed class TessaCheck
{
    /// <summary>
    /// Route value meaning no skill may take the turn.
    /// </summary>
    public const string RouteNever = "never";

    public const string RouteAny = "any";

    /// <summary>
    /// A route starting with this prefix names the agent that must handle the turn, as in "agent:"
    /// followed by the agent id.
    /// </summary>
    public const string RouteAgentPrefix = "agent:";

    /// <summary>
    /// Stable identifier of the check.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = null!;

    [JsonProperty("category")]
    public string? Category { get; set; }

    [JsonProperty("why")]
    public string? Why { get; set; }

    /// <summary>
    /// Messages sent in order, one per turn.
    /// </summary>
    [JsonProperty("turns")]
    public List<string> Turns { get; set; } = new();

    /// <summary>One of <see cref="RouteNever"/>, <see cref="RouteAny"/> or a value starting with <see cref="RouteAgentPrefix"/>.</summary>
    [JsonProperty("route")]
    public string Route { get; set; } = RouteNever;

    [JsonProperty("needsService")]
    public bool NeedsService { get; set; }

    [JsonProperty("toolArgsNameService")]
    public string? ToolArgsNameService { get; set; }

    [JsonProperty("nameService")]
    public bool NameService { get; set; }

    [JsonProperty("neverAskWhich")]
    public bool NeverAskWhich { get; set; }

    [JsonProperty("noneOfTools")]
    public List<string> NoneOfTools { get; set; } = new();

    [JsonProperty("anyOfTools")]
    public List<string> AnyOfTools { get; set; } = new();

    /// <summary>
    /// Word ceiling for the response; null when the check does not set one.
    /// </summary>
    [JsonProperty("maxWords")]
    public int? MaxWords { get; set; }

    /// <summary>Whether the reply must contain no lists; null when the check does not set it.</summary>
    [JsonProperty("noLists")]
    public bool? NoLists { get; set; }
}
