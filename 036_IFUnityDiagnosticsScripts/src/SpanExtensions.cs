using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.APM.Identity;

namespace IF.Unity.Diagnostics.Scripts
{
	/// <summary>
	/// Unity adapters over spans and logs: host, partition key, replay flag, span kind, failure and
	/// stage. Failure and stage are the identity's own rules (<see cref="SpanErrors"/>,
	/// <see cref="SpanStages"/>) rather than copies of them.
	/// </summary>
	public static class SpanExtensions
	{
		/// <summary>
		/// Falls back to the service name, then to empty, so the result is never null.
		/// </summary>
		public static string GetHostName(this Span span) => span.GetResourceAttribute("host.name") ?? span.ServiceName ?? "";

		public static string GetHostName(this Log log) => log.GetResourceAttribute("host.name") ?? log.ServiceName ?? "";

		public static string GetPartitionKey(this Span span) => span.GetResourceAttribute("if.partition_key") ?? span.PartitionKey ?? "";

		public static bool IsReplay(this Span span)
		{
			if (span.ResourceAttributes == null)
			{
				return false;
			}

			// Only a boolean true or the strings "true" and "True" count as replay; any other
			// value, for example "TRUE" or 1, does not.
			return span.ResourceAttributes.TryGetValue("if.replay", out var value)
				&& (value is bool flag && flag || value is string text && (text == "true" || text == "True"));
		}

		public static bool IsReplay(this Log log)
		{
			if (log.ResourceAttributes == null)
			{
				return false;
			}

			return log.ResourceAttributes.TryGetValue("if.replay", out var value)
				&& (value is bool flag && flag || value is string text && (text == "true" || text == "True"));
		}

		// Span kinds as OpenTelemetry numbers them: 1 internal, 3 client, 4 producer.
		public static bool IsInternal(this Span span) => span.SpanKind == 1;

		public static bool IsProducer(this Span span) => span.SpanKind == 4;

		/// <summary>
		/// The caller side of a peer-to-peer call.
		/// </summary>
		public static bool IsClient(this Span span) => span.SpanKind == 3;

		/// <summary>
		/// Whether the operation failed, by the identity's rule (<see cref="SpanErrors"/>): its status,
		/// an exception event, or its HTTP status code.
		/// </summary>
		public static bool HasError(this Span span)
		{
			if (span == null)
			{
				return false;
			}

			return SpanErrors.IsFailed(SpanObservations.StatusOf(span), span.HasExceptionEvent(), SpanErrors.HttpStatusCode(span.Attributes));
		}

		/// <summary>Whether the Span carries an exception event.</summary>
		public static bool HasExceptionEvent(this Span span) => span.FirstExceptionEvent() != null;

		/// <summary>
		/// The first event whose name the identity's rule calls an exception.
		/// </summary>
		public static SpanEvent FirstExceptionEvent(this Span span)
		{
			var events = span?.Events;
			if (events == null)
			{
				return null;
			}

			for (var index = 0; index < events.Count; index++)
			{
				var evt = events[index];
				if (evt != null && IsExceptionEvent(evt.Name))
				{
					return evt;
				}
			}

			return null;
		}

		public static bool IsExceptionEvent(this string eventName) => SpanErrors.IsExceptionEventName(eventName);

		/// <summary>The Span's stage, by the identity's derivation rather than a copy of it.</summary>
		public static OperationStage GetStage(this Span span)
		{
			if (span == null)
			{
				return OperationStage.AWARE;
			}

			// Any stage not listed here, including new ones, maps to INCITED.
			return SpanStages.Of(SpanObservations.From(span)) switch
			{
				SpanStage.Processed => OperationStage.PROCESSED,
				SpanStage.Aware => OperationStage.AWARE,
				SpanStage.Enrolled => OperationStage.ENROLLED,
				_ => OperationStage.INCITED,
			};
		}

		// Severity 17 is the first ERROR severity number.
		public static bool HasError(this Log log) => log.SeverityNumber >= 17;

		private static string GetResourceAttribute(this Span span, string key)
		{
			if (span.ResourceAttributes == null)
			{
				return null;
			}

			return span.ResourceAttributes.TryGetValue(key, out var value) && value != null
				? value.ToString()
				: null;
		}

		private static string GetResourceAttribute(this Log log, string key)
		{
			if (log.ResourceAttributes == null)
			{
				return null;
			}

			return log.ResourceAttributes.TryGetValue(key, out var value) && value != null
				? value.ToString()
				: null;
		}
	}
}
