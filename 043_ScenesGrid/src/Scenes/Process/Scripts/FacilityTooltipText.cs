using Scenes.Grid.Scripts.Table;

namespace Scenes.Grid.Scenes.Process.Scripts;

/// <summary>
/// Making a name or a span read as text before it is placed in the tooltip.
/// </summary>
/// <remarks>
/// The tooltip is rich text, and tags and span names come from the observed cluster and applications.
/// Every such value is cleaned and shortened here, so every caller gets safe text and nothing is left
/// to remember.
/// </remarks>
public static class FacilityTooltipText
{
    public const int MaxNameLength = 64;
    public const int MaxTagLength = 64;
    public const int MaxSpanNameLength = 53;

    public static string Name(string name)
    {
        // Every value passes through SafeText with a length cap before it reaches the rich-text
        // tooltip.
        var text = ServiceVersionHistory.SafeText(name, MaxNameLength);
        // A name that cleans to empty text is shown as "Unknown", so the title is never blank.
        return text.Length == 0 ? UnknownName : text;
    }

    public static string Tag(string tag)
    {
        return ServiceVersionHistory.SafeText(tag, MaxTagLength);
    }

    public static string SpanName(string spanName)
    {
        var text = ServiceVersionHistory.SafeText(spanName, MaxSpanNameLength);
        return text.Length == 0 ? UnknownSpan : text;
    }

    public static string ErrorLine(string spanName, string duration)
    {
        // Only the span name is cleaned here; the duration is put in as given.
        return "  <color=#FF4444>" + SpanName(spanName) + "</color> (" + duration + ")";
    }

    public const string UnknownName = "Unknown";
    public const string UnknownSpan = "unknown";
}
