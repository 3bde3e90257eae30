using Newtonsoft.Json;

namespace IF.Unity.Assistant.Scripts.Checks;

/// <summary>
/// Default values applied to checks that do not set their own.
/// </summary>
public sealed class TessaCheckDefaults
{
    [JsonProperty("maxWords")]
    public int MaxWords { get; set; } = 90;

    [JsonProperty("noLists")]
    public bool NoLists { get; set; } = true;
    /// <summary>
    /// Default number of times each check is run.
    /// </summary>
    [JsonProperty("repeat")]
    public int Repeat { get; set; } = 3;
}
