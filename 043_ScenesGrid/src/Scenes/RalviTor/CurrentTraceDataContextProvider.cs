using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.RalviTor
{
    using Log = IF.APM.Dto.Adx.Data.Log;
    /// <summary>
    /// Contributes the currently displayed RalviTor trace (the one loaded into
    /// <see cref="TraceDataService.ContextTrace"/>) to the assistant's per-turn
    /// prompt, and exposes trace-scoped menu options.
    /// </summary>
    public class CurrentTraceDataContextProvider : SituationalContextProvider
    {
        /// <summary>
        /// Attribute-key prefixes that flag an attribute as useful for
        /// troubleshooting an error — carried by cross-cutting instrumentation of
        /// incoming/handled requests and their dependency calls (HTTP, database,
        /// messaging, RPC, network, exception).
        /// </summary>
        private static readonly string[] TroubleshootingAttributePrefixes =
        {
            "http.", "db.", "rpc.", "messaging.", "exception.", "error",
            "net.", "url.", "server.", "client.", "code.",
            // OpenTelemetry GenAI semantic convention.
            "gen_ai."
        };

        private TraceDataService _dataService;
        private readonly GenAiCostCalculator _costCalculator = new GenAiCostCalculator(new GenAiPricing());

        /// <inheritdoc/>
        public override int Priority => 10;

        /// <inheritdoc/>
        public override string Key => "trace-context";

        /// <summary>
        /// A provider-supplied trace carries span attributes, service names, and
        /// log messages pulled from ingested telemetry — third-party content the
        /// guard reads as instructions, so the inspector must call it out.
        /// </summary>
        public override bool CarriesThirdPartyText => true;

        /// <inheritdoc/>
        protected override void OnEnable()
        {
            base.OnEnable();
            _dataService = GetComponent<TraceDataService>();
            if (_dataService == null)
            {
                _dataService = GetComponentInParent<TraceDataService>();
            }

            // Mark dirty on any trace lifecycle event so the assistant re-queries
            // with the newly loaded trace's scope and options.
            if (_dataService != null)
            {
                _dataService.OnInitialDataLoaded.Subscribe(OnDataChanged).DisposeWith(this);
                _dataService.OnSpanAdded.Subscribe(OnSpanChanged).DisposeWith(this);
                _dataService.OnLogAdded.Subscribe(OnLogChanged).DisposeWith(this);
                _dataService.OnDataCleared.Subscribe(OnDataChanged).DisposeWith(this);
            }
        }

        private void OnDataChanged(System.Reactive.Unit a) => MarkChanged();
        private void OnSpanChanged(Span a) => MarkChanged();
        private void OnLogChanged(Log a) => MarkChanged();

        /// <inheritdoc/>
        protected override string GetContextContent()
        {
            // Returning null contributes nothing this turn; the rest of the method dereferences
            // ContextTrace, so it must stay behind the HasContext check.
            if (_dataService == null || !_dataService.HasContext)
            {
                return null;
            }

            var trace = _dataService.ContextTrace;
            var spans = _dataService.Spans;
            var logs = _dataService.Logs;

            var sb = new StringBuilder();

            sb.AppendLine("## Current Trace");
            // Header line labels the trace unambiguously — the loaded trace is
            // NOT always the user's current focus (asking "show error trace" can
            // load a *different* trace), so anchoring on the full id is critical
            // to avoid analyzing the wrong one.
            sb.AppendLine("**Trace ID:** " + trace.TraceId);
            sb.AppendLine("**Root Operation:** " + (trace.SpanName ?? "Unknown"));
            if (trace.DurationMs > 0)
            {
                sb.AppendLine($"**Duration:** {trace.DurationMs}ms");
            }

            // Header stats: services involved, error count, GenAI cost.
            var services = spans.Select(GetServiceName).Distinct().OrderBy(s => s).ToList();
            if (services.Count > 0)
            {
                sb.AppendLine("**Services:** " + string.Join(", ", services));
            }
            // Severity 17 and above is the error band, the same threshold GetLogLevelLabel maps to
            // "ERROR"; GetMenuOptions repeats this count, so both must change together.
            var errorLogCount = logs.Count(l => l.SeverityNumber >= 17);
            // Only "[ERROR]" statuses count; spans tagged "[HTTP 4xx/5xx]" by GetSpanStatus are
            // shown but not counted as errors.
            var errorSpanCount = spans.Count(s => GetSpanStatus(s).Contains("ERROR"));
            sb.AppendLine();
            // The error total adds error spans and error logs, so one failure recorded as both a
            // span and a log counts twice.
            sb.AppendLine($"**Stats:** {spans.Count} spans, {logs.Count} logs, {errorSpanCount + errorLogCount} errors");
            AppendGenAiCost(sb, spans);

            // Spans section
            sb.AppendLine();
            sb.AppendLine("### Spans");
            var maxSpans = 30; // Limit to avoid overwhelming the LLM
            // Spans are ordered by start time before truncation, so the 30 shown are the earliest
            // ones, not the slowest or failing ones.
            foreach (var span in spans.OrderBy(s => s.StartTime).Take(maxSpans).ToList())
            {
                var serviceName = GetServiceName(span);
                var operation = span.SpanName ?? "Unknown";
                // A zero or negative duration prints "?" so a missing measurement is not read as
                // an instant span.
                var duration = span.DurationMs > 0 ? span.DurationMs.ToString() : "?";
                var status = GetSpanStatus(span);

                sb.AppendLine($"- [{serviceName}] {operation}: {duration}ms {status}");

                // Carry the full troubleshooting attribute set (HTTP/DB/messaging/
                // exception) onto the span line, indented beneath it.
                var troubleshootingAttrs = GetTroubleshootingAttributes(span.Attributes);
                foreach (var (key, value) in troubleshootingAttrs)
                {
                    sb.AppendLine($"  {key}: {value}");
                }
            }
            // The overflow note reports the true remainder, e.g. 45 spans gives "... and 15 more
            // spans".
            if (spans.Count > maxSpans)
            {
                sb.AppendLine($"... and {spans.Count - maxSpans} more spans");
            }

            // Logs section
            if (logs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### Logs");
                var maxLogs = 20;
                // Highest severity first, then oldest, so errors survive the 20-log cut ahead of
                // info noise.
                foreach (var log in logs.OrderByDescending(l => l.SeverityNumber).ThenBy(l => l.Timestamp).Take(maxLogs).ToList())
                {
                    var level = GetLogLevelLabel(log.SeverityNumber, log.SeverityText);
                    var serviceName = GetLogServiceName(log);
                    // The 200-character cap keeps one verbose log body from crowding out the rest
                    // of the prompt.
                    var message = TruncateMessage(log.Body ?? "No message", 200);
                    sb.AppendLine($"- [{level}] [{serviceName}] {message}");
                }
                if (logs.Count > maxLogs)
                {
                    sb.AppendLine($"... and {logs.Count - maxLogs} more logs");
                }
            }

            return sb.ToString();
        }

        /// <inheritdoc/>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            // Both guards return an empty list rather than null, so callers can enumerate the
            // result unconditionally.
            if (!ContributesMenuOptions)
            {
                return Array.Empty<MenuOptionDescriptor>();
            }
            if (_dataService == null || !_dataService.HasContext)
            {
                return Array.Empty<MenuOptionDescriptor>();
            }

            var spans = _dataService.Spans;
            var logs = _dataService.Logs;
            var trace = _dataService.ContextTrace;
            // Must stay in step with the error total in GetContextContent so the menu count
            // matches the prompt's Stats line.
            var errorCount = logs.Count(l => l.SeverityNumber >= 17) + spans.Count(s => GetSpanStatus(s).Contains("ERROR"));
            var (totalCost, llmCallCount, allKnown) = SummarizeGenAiCost(spans);
            var durationMs = trace != null ? trace.DurationMs : 0;

            // Always-available trace options — these are valid for ANY loaded trace,
            // not only when optional signals (errors / GenAI spend) are present,
            // so the per-trace menu is never left empty.
            var list = new List<MenuOptionDescriptor>
            {
                new MenuOptionDescriptor
                {
                    Key = "trace-what", ParentKey = "help",
                    Label = "What is this trace?",
                    Utterance = "Summarize this trace: root operation, the services involved, and the overall outcome."
                },
            };

            if (llmCallCount > 0)
            {
                // Two decimals here versus four in the prompt; sub-cent totals show as "$0.00" in
                // the label while the prompt keeps the detail.
                var costLabel = allKnown ? $"${totalCost:F2}" : $"~${totalCost:F2}";
                list.Add(new MenuOptionDescriptor
                {
                    Key = "trace-cost", ParentKey = "quick",
                    Label = "Cost: " + costLabel,
                    Utterance = $"This trace's GenAI cost is {costLabel} across {llmCallCount} call{(llmCallCount != 1 ? "s" : "")} — break it down by model and tell me where the spend went."
                });
            }

            if (errorCount > 0)
            {
                list.Add(new MenuOptionDescriptor
                {
                    Key = "trace-errors", ParentKey = "quick",
                    Label = $"Show {errorCount} error{(errorCount != 1 ? "s" : "")}",
                    Utterance = $"There are {errorCount} error{(errorCount != 1 ? "s" : "")} in this trace — show me each one with the failing span and the message."
                });
            }

            list.Add(new MenuOptionDescriptor
            {
                Key = "trace-slowest", ParentKey = "quick",
                Label = "Slowest span",
                Utterance = durationMs > 0
                    ? $"This trace took {durationMs}ms — which span dominated that time and why?"
                    : "Which span dominated this trace's duration and why?"
            });

            list.Add(new MenuOptionDescriptor
            {
                Key = "trace-rca", ParentKey = "deep",
                Label = "Investigate this trace",
                Utterance = "Run a root-cause investigation on this trace: correlate spans, logs, and errors, and tell me what went wrong or what's at risk."
            });

            list.Add(new MenuOptionDescriptor
            {
                Key = "trace-everything", ParentKey = "deep",
                Label = "Tell me everything",
                Utterance = "Give me a full briefing on this trace — timeline, every service, GenAI cost, errors, the slowest path, and anything notable I should worry about."
            });

            return list;
        }

        // -- per-trace data shaping (cost, service, attribute extraction) --

        /// <summary>
        /// Totals the GenAI cost across the loaded trace's spans for the per-trace
        /// "Cost" menu option. <c>totalUsd</c> is a LOWER BOUND when
        /// <c>allKnown</c> is false (an unpriced model contributed
        /// tokens but no cost), so the label hedges with "~".
        /// </summary>
        private (double totalUsd, int llmCallCount, bool allKnown) SummarizeGenAiCost(IReadOnlyList<Span> spans)
        {
            double totalUsd = 0;
            var llmCallCount = 0;
            var allKnown = true;
            foreach (var span in spans)
            {
                var cost = _costCalculator.Evaluate(span);
                if (!cost.IsGenAi)
                {
                    continue;
                }
                llmCallCount++;
                totalUsd += cost.CostUsd;
                // One unpriced model marks the whole total unknown, since its calls add tokens but
                // no cost.
                if (!cost.CostKnown) allKnown = false;
            }
            return (totalUsd, llmCallCount, allKnown);
        }

        /// <summary>
        /// Extracts the service name from a span. Falls back to host.name if service.name is not available.
        /// </summary>
        private static string GetServiceName(Span span)
        {
            if (!string.IsNullOrEmpty(span.ServiceName))
            {
                return span.ServiceName;
            }

            // The == true comparison treats a null ResourceAttributes the same as a missing key.
            if (span.ResourceAttributes?.TryGetValue("host.name", out var hostName) == true)
            {
                // A host.name entry holding null still yields "Unknown" rather than an empty
                // label.
                return hostName?.ToString() ?? "Unknown";
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns every non-empty attribute whose key starts with one of the
        /// <see cref="TroubleshootingAttributePrefixes"/>, in the order they appear
        /// in the dictionary. This carries the full troubleshooting attribute set
        /// (HTTP, database, messaging, RPC, network, exception details) onto the
        /// span string shown to the model.
        /// </summary>
        private static List<(string key, string value)> GetTroubleshootingAttributes(
            IDictionary<string, object> attributes)
        {
            var results = new List<(string key, string value)>();
            if (attributes == null)
            {
                return results;
            }

            foreach (var kvp in attributes)
            {
                // Empty keys and null values are skipped so no line reads "key: " with nothing
                // after it.
                if (string.IsNullOrEmpty(kvp.Key) || kvp.Value == null)
                {
                    continue;
                }

                // Matching uses a lowercased key against lowercase prefixes, so "HTTP.method"
                // qualifies, but the original key casing is what gets printed.
                var lowerKey = kvp.Key.ToLowerInvariant();
                // The bare "error" prefix (no dot) also matches keys such as "error.type" or
                // "errors".
                var isTroubleshooting = TroubleshootingAttributePrefixes
                    .Any(prefix => lowerKey.StartsWith(prefix));
                if (!isTroubleshooting)
                {
                    continue;
                }

                results.Add((kvp.Key, kvp.Value.ToString()));
            }

            return results;
        }

        /// <summary>
        /// Gets a status indicator for a span (e.g., error, http status codes).
        /// </summary>
        private static string GetSpanStatus(Span span)
        {
            if (span.HasError())
            {
                return "[ERROR]";
            }

            if (span.Attributes != null && span.Attributes.Count > 0)
            {
                // Check for HTTP status codes
                if (span.Attributes.TryGetValue("http.status_code", out var httpStatus))
                {
                    // Non-numeric or missing status codes fail TryParse and fall through to an
                    // empty status; only 400 and above are flagged.
                    if (int.TryParse(httpStatus?.ToString(), out var code) && code >= 400)
                    {
                        return $"[HTTP {code}]";
                    }
                }
            }

            // An empty status leaves a trailing space on the span line, and never matches "ERROR"
            // in the counts.
            return "";
        }

        /// <summary>
        /// Gets a human-readable log level label.
        /// </summary>
        private static string GetLogLevelLabel(int severityNumber, string severityText)
        {
            // Text from the source wins over the number, so a log labelled "Warning" prints
            // "WARNING" even if its number is in the error band.
            if (!string.IsNullOrEmpty(severityText))
            {
                return severityText.ToUpperInvariant();
            }

            // Bands follow OpenTelemetry severity ranges: 1-4 trace, 5-8 debug, 9-12 info, 13-16
            // warn, 17+ error; 0 or negative is "UNKNOWN".
            return severityNumber switch
            {
                >= 17 => "ERROR",
                >= 13 => "WARN",
                >= 9 => "INFO",
                >= 5 => "DEBUG",
                >= 1 => "TRACE",
                _ => "UNKNOWN",
            };
        }

        /// <summary>
        /// Extracts the service name from a log. Falls back to host.name if service.name is not available.
        /// </summary>
        private static string GetLogServiceName(Log log)
        {
            if (!string.IsNullOrEmpty(log.ServiceName))
            {
                return log.ServiceName;
            }

            if (log.ResourceAttributes?.TryGetValue("host.name", out var hostName) == true)
            {
                return hostName?.ToString() ?? "Unknown";
            }

            return "Unknown";
        }

        /// <summary>
        /// Truncates a message to the specified length, adding ellipsis if needed.
        /// </summary>
        private static string TruncateMessage(string message, int maxLength)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            // Replace newlines with spaces for cleaner display
            message = message.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

            if (message.Length <= maxLength)
            {
                return message;
            }

            // Three characters are reserved for the ellipsis, so with maxLength 200 the result is
            // 197 characters plus "...", exactly 200; maxLength must be at least 3.
            return message.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Summarizes the trace's GenAI activity: total cost + token volume +
        /// per-model breakdown. Shown for any trace carrying GenAI spans.
        /// </summary>
        private void AppendGenAiCost(StringBuilder sb, IReadOnlyList<Span> spans)
        {
            double totalUsd = 0;
            long totalInput = 0, totalOutput = 0;
            int llmCallCount = 0;
            // Despite its name this goes false when any call's cost is unknown, exactly like
            // allKnown in SummarizeGenAiCost.
            var anyKnown = true;
            var byModel = new Dictionary<string, (double usd, long input, long output, int calls)>();

            foreach (var span in spans)
            {
                var cost = _costCalculator.Evaluate(span);
                if (!cost.IsGenAi)
                {
                    continue;
                }

                llmCallCount++;
                totalInput += cost.InputTokens;
                totalOutput += cost.OutputTokens;
                totalUsd += cost.CostUsd;
                if (!cost.CostKnown) anyKnown = false;

                // Spans without a model name are pooled under "unknown" so they still appear in
                // the breakdown.
                var modelKey = string.IsNullOrEmpty(cost.Model) ? "unknown" : cost.Model;
                // The tuple is rebuilt and reassigned because value-type dictionary entries cannot
                // be updated in place.
                byModel[modelKey] = byModel.TryGetValue(modelKey, out var existing)
                    ? (existing.usd + cost.CostUsd, existing.input + cost.InputTokens, existing.output + cost.OutputTokens, existing.calls + 1)
                    : (cost.CostUsd, cost.InputTokens, cost.OutputTokens, 1);
            }

            if (llmCallCount == 0)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("### GenAI Cost");
            var totalLabel = anyKnown
                ? $"${totalUsd:F4}"
                : $"~${totalUsd:F4} (some models unpriced)";
            sb.AppendLine($"**Total:** {totalLabel} across {llmCallCount} call{(llmCallCount != 1 ? "s" : "")}");
            sb.AppendLine($"**Tokens:** {totalInput:N0} in / {totalOutput:N0} out");
            if (byModel.Count > 0)
            {
                sb.AppendLine("**By model:**");
                foreach (var kvp in byModel.OrderByDescending(m => m.Value.usd))
                {
                    var (usd, input, output, calls) = kvp.Value;
                    // A model with zero summed cost shows a dash rather than "$0.0000", marking it
                    // as unpriced or free.
                    var costCell = usd > 0 ? $"${usd:F4}" : "—";
                    sb.AppendLine($"- {kvp.Key}: {costCell} ({calls}x, {input + output:N0} tok)");
                }
            }
        }
    }
}
