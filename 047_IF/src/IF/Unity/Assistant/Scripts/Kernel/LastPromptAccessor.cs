namespace IF.Unity.Assistant.Scripts.Kernel;

/// <summary>
/// Holds the most recent prompt text sent to the language model.
/// </summary>
public class LastPromptAccessor
{
    /// <summary>The assembled prompt string that was sent to the LLM for the most recent turn.</summary>
    public string Input { get; set; } = string.Empty;
}
