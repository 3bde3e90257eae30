using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;

/// <summary>The live facilities as the assistant's tools read them (realtime fallback when the API has nothing).</summary>
public interface IFacilityDataSource
{
    bool IsAvailable { get; }
    IReadOnlyList<FacilitySnapshot> GetServiceFacilities(int maxResults = 100);
    IReadOnlyList<FacilitySnapshot> GetDependencyFacilities(int maxResults = 100);
    IReadOnlyList<FacilitySnapshot> GetServiceByName(string serviceName);
    IReadOnlyList<FacilitySnapshot> GetCallersOf(string dependencyFacilityKey);
}

public enum FacilityKind { Service, Dependency }

/// <summary>One facility, detached from the scene.</summary>
public class FacilitySnapshot
{
    public string Name { get; set; }
    public string Instance { get; set; }
    public string Type { get; set; }
    public FacilityKind Kind { get; set; }
    public string Status { get; set; }
    public int StatusSeverity { get; set; }
    public long OperationCount { get; set; }
    public int Connections { get; set; }
    public float IdleSeconds { get; set; }
    public long TotalSpans { get; set; }
    public long TotalErrors { get; set; }
    public double SpansPerSecond { get; set; }
    public double ErrorRate { get; set; }
    public double P50Ms { get; set; }
    public double P95Ms { get; set; }
    public double P99Ms { get; set; }
    public bool HasGenAi { get; set; }
    public double GenAiCostUsd { get; set; }
    public double GenAiCostPerSecond { get; set; }
    public long GenAiInputTokens { get; set; }
    public long GenAiOutputTokens { get; set; }
    public List<ErrorSnapshot> RecentErrors { get; set; } = new List<ErrorSnapshot>();
}

public class ErrorSnapshot
{
    public string Operation { get; set; }
    public long DurationMs { get; set; }
    public string Time { get; set; }
}

/// <summary>What the grid shows on one node's platform: red or not, and the failures filed on it.</summary>
public class PlatformView
{
    public string Name { get; set; }
    public bool IsInstrumented { get; set; }
    public bool InErrorState { get; set; }
    public TimeSpan ErrorWindow { get; set; }
    public List<PlatformError> Errors { get; set; } = new List<PlatformError>();
}

public class PlatformError
{
    public string Source { get; set; }
    public bool IsLog { get; set; }
    public string What { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>The platform part of a service report, as text for the assistant.</summary>
public static class PlatformViewReport
{
    /// <summary>Null for no view; else the platform's state and its failures, newest first, with their age at <paramref name="now"/>.</summary>
    public static string Format(PlatformView view, DateTimeOffset now)
    {
        if (view == null) return null;
        var text = new StringBuilder();
        text.Append("Platform '").Append(view.Name).Append("' on the grid (")
            .Append(view.IsInstrumented ? "instrumented service" : "dependency, no telemetry of its own").Append("): ")
            .Append(view.InErrorState ? "red, in error" : "not red").AppendLine(".");
        if (view.Errors == null || view.Errors.Count == 0)
            return text.Append("No failed calls or error logs filed on it.").ToString();
        text.Append("Filed on it (error window ").Append((int)view.ErrorWindow.TotalSeconds).AppendLine(" s):");
        foreach (var e in view.Errors.OrderByDescending(e => e.At))
            text.Append("- ").Append(e.IsLog ? "error log" : "failed call").Append(" from ").Append(e.Source).Append(": ")
                .Append(e.What).Append(" (").Append((int)Math.Max(0, (now - e.At).TotalSeconds)).AppendLine(" s ago)");
        return text.ToString().TrimEnd();
    }
}
