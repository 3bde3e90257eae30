/*
 * Adds helpers to flattened Span and Log rows that read resource attributes with fallbacks,
 * classify span kind and status, and derive an OperationStage. The flattener calls GetStage on
 * each span as it builds it.
 */
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using OtlpSeverityNumber = OpenTelemetry.Proto.Logs.V1.SeverityNumber;
using OtlpSpanKind = OpenTelemetry.Proto.Trace.V1.Span.Types.SpanKind;
using OtlpStatusCode = OpenTelemetry.Proto.Trace.V1.Status.Types.StatusCode;

namespace IF.Unity.APM.App
{
    public static class SpanExtensions
    {
        /// <summary>
        /// Uses the host.name resource attribute, then ServiceName, then an empty string, so the
        /// result is never null.
        /// </summary>
        public static string GetHostName(this Span span)
            => GetResourceAttribute(span, "host.name") ?? span.ServiceName ?? "";

        public static string GetHostName(this Log log)
            => GetResourceAttribute(log, "host.name") ?? log.ServiceName ?? "";

        /// <summary>
        /// The if.partition_key resource attribute takes precedence over the row's own
        /// PartitionKey.
        /// </summary>
        public static string GetPartitionKey(this Span span)
            => GetResourceAttribute(span, "if.partition_key") ?? span.PartitionKey ?? "";

        public static bool IsReplay(this Span span)
        {
            if (span.ResourceAttributes is null)
                return false;

            if (!span.ResourceAttributes.TryGetValue("if.replay", out var raw))
                return false;

            // Only a boolean true or the exact strings "true" and "True" count as a replay.
            // "TRUE", 1 or any other value yields false.
            return raw switch
            {
                true => true,
                "true" => true,
                "True" => true,
                _ => false,
            };
        }

        public static bool IsInternal(this Span span) => span.SpanKind == (int)OtlpSpanKind.Internal;
        public static bool IsProducer(this Span span) => span.SpanKind == (int)OtlpSpanKind.Producer;
        public static bool IsClient(this Span span) => span.SpanKind == (int)OtlpSpanKind.Client;
        public static bool HasError(this Span span) => span.StatusCode == (int)OtlpStatusCode.Error;

        /// <summary>
        /// Checks run in order, so an error status wins over kind: a failed producer span is
        /// Failed. Client and Internal spans fall through to Processing, and a null span yields
        /// Producer.
        /// </summary>
        public static OperationStage GetStage(this Span span)
        {
            if (span is null) return OperationStage.Producer;
            if (span.HasError()) return OperationStage.Failed;
            if (span.IsProducer()) return OperationStage.Producer;
            if (span.SpanKind == (int)OtlpSpanKind.Consumer) return OperationStage.Consumer;
            return OperationStage.Processing;
        }

        /// <summary>
        /// Any severity number at or above Error counts as an error, including the higher Fatal
        /// levels.
        /// </summary>
        public static bool HasError(this Log log)
            => log.SeverityNumber >= (int)OtlpSeverityNumber.Error;

        /// <summary>
        /// Non-string attribute values are turned into text with ToString, so a boolean true
        /// becomes "True".
        /// </summary>
        private static string GetResourceAttribute(Span span, string key)
        {
            if (span.ResourceAttributes is null) return null;
            if (!span.ResourceAttributes.TryGetValue(key, out var value)) return null;
            return value?.ToString();
        }

        private static string GetResourceAttribute(Log log, string key)
        {
            if (log.ResourceAttributes is null) return null;
            if (!log.ResourceAttributes.TryGetValue(key, out var value)) return null;
            return value?.ToString();
        }
    }
}
