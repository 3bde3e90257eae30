using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Identity;

/// <summary>
/// One span as the identity rules read it. <see cref="Attributes"/> is the merged view of the
/// resource and span attributes; a span attribute wins over a resource attribute of the same name.
/// </summary>
public sealed class SpanObservation
{
    public SpanObservation(
        string traceId,
        string spanId,
        string? parentSpanId,
        ObservedSpanKind kind,
        DateTimeOffset startTime,
        DateTimeOffset endTime,
        IDictionary<string, object>? resourceAttributes,
        IDictionary<string, object>? spanAttributes,
        ObservedSpanStatus status = ObservedSpanStatus.Unset,
        IEnumerable<string>? eventNames = null)
    {
        TraceId = traceId;
        SpanId = spanId;
        ParentSpanId = parentSpanId;
        Kind = kind;
        StartTime = startTime;
        EndTime = endTime;
        ResourceAttributes = resourceAttributes ?? new Dictionary<string, object>();
        SpanAttributes = spanAttributes ?? new Dictionary<string, object>();
        var merged = new Dictionary<string, object>(ResourceAttributes, StringComparer.Ordinal);
        foreach (var pair in SpanAttributes) merged[pair.Key] = pair.Value;
        Attributes = merged;
        Status = status;
        HasExceptionEvent = eventNames != null && eventNames.Any(SpanErrors.IsExceptionEventName);
    }

    public string TraceId { get; }
    public string SpanId { get; }
    public string? ParentSpanId { get; }
    public ObservedSpanKind Kind { get; }
    public DateTimeOffset StartTime { get; }
    public DateTimeOffset EndTime { get; }
    public IDictionary<string, object> ResourceAttributes { get; }
    public IDictionary<string, object> SpanAttributes { get; }
    public IDictionary<string, object> Attributes { get; }
    public ObservedSpanStatus Status { get; }
    public bool HasExceptionEvent { get; }

    public string? GetResourceAttribute(string key) => Text.Get(ResourceAttributes, key);
}

/// <summary>Whether a span failed: an Error status, or with no status set an exception event or a
/// failing (5xx) HTTP status. An explicit Ok status overrules the rest.</summary>
public static class SpanErrors
{
    public static bool IsFailed(SpanObservation span)
        => IsFailed((span ?? throw new ArgumentNullException(nameof(span))).Status, span.HasExceptionEvent, HttpStatusCode(span.Attributes));

    public static bool IsFailed(ObservedSpanStatus status, bool hasExceptionEvent, int? httpStatus)
        => status == ObservedSpanStatus.Error || status == ObservedSpanStatus.Unset && (hasExceptionEvent || httpStatus >= 500);

    /// <summary>A span marked Ok although its HTTP status is failing.</summary>
    public static bool IsOkOverFailingHttp(SpanObservation span)
        => (span ?? throw new ArgumentNullException(nameof(span))).Status == ObservedSpanStatus.Ok && HttpStatusCode(span.Attributes) >= 500;

    public static int? HttpStatusCode(IDictionary<string, object>? attributes) => Keys.DependencyKeyResolver.HttpStatus(attributes);

    public static bool IsExceptionEventName(string? name) => string.Equals(name, "exception", StringComparison.OrdinalIgnoreCase);
}

public static class SpanStages
{
    /// <summary>The stage a span shows; a failed span is a failed delivery whatever its kind.
    /// No span reads as Aware.</summary>
    public static SpanStage Of(SpanObservation? span)
    {
        if (span == null) return SpanStage.Aware;
        if (SpanErrors.IsFailed(span)) return SpanStage.Delivery;
        return span.Kind switch
        {
            ObservedSpanKind.Producer => SpanStage.Aware,
            ObservedSpanKind.Consumer => SpanStage.Enrolled,
            _ => SpanStage.Processed,
        };
    }
}
