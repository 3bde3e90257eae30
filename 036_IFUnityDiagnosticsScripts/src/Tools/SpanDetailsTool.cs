using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.Dto.Adx.Data;
using IF.Storage.Memory;
using IF.Unity.IO.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts.Assistant.Tools;
using UnityEngine;

namespace IF.Unity.Diagnostics.Scripts.Tools
{
	/// <summary>
	/// Parameters for retrieving detailed span information including attributes, events, and stack traces.
	/// </summary>
	[Description("Parameters for retrieving detailed span information including attributes, events, and stack traces.")]
	public class SpanDetailsParameters
	{
		[Required]
		[Description("The OpenTelemetry span ID string (e.g. 'a1b2c3d4e5f60718'). Obtain this from GetTraceSpans results or from the SpanId field of a trace/log entry.")]
		public string SpanId { get; set; }
	}

	/// <summary>
	/// Parameters for retrieving stack traces and error information for all spans in a distributed trace.
	/// </summary>
	[Description("Parameters for retrieving stack traces and error information for all spans in a distributed trace.")]
	public class TraceStackTraceParameters
	{
		[Required]
		[Description("The OpenTelemetry trace ID string (e.g. 'a1b2c3d4e5f60718a1b2c3d4e5f60718'). Obtain this from GetTraces results or from the TraceId field of a span.")]
		public string TraceId { get; set; }
	}

	/// <summary>
	/// Shared context for span-related AI tool implementations.
	/// Wraps an <see cref="ApmToolContext"/> and the temporary storage provider so span tools
	/// can reuse the same client registration and local storage.
	/// </summary>
	public class SpanToolContext
	{
		readonly TemporaryStorageProviderControl _storageProvider;
		readonly ApmToolContext _apmContext;

		public SpanToolContext(IF.Unity.IO.Scripts.TemporaryStorageProviderControl storageProvider, ApmToolContext apmContext)
		{
			// The storage provider may be null. GetSpanDetailsTool then skips the local lookup and
			// goes straight to the server.
			_storageProvider = storageProvider;
			_apmContext = apmContext ?? throw new ArgumentNullException(nameof(apmContext));
		}

		public TemporaryStorageProviderControl StorageProvider => _storageProvider;

		public ApmToolContext ApmContext => _apmContext;
	}

	/// <summary>
	/// AI tool that retrieves detailed span information including attributes and stack traces.
	/// Local storage is checked first for spans still cached from telemetry streaming,
	/// then falls back to the APM server API.
	/// </summary>
	[Description("Gets detailed span information including all attributes and stack traces. Checks local storage first for recently ingested spans, then falls back to the APM server. Returns richer data than GetTraceSpanTags when the span is available locally.")]
	public sealed class GetSpanDetailsTool : ToolBase<SpanDetailsParameters>, IToolWithActionSummary
	{
		readonly SpanToolContext _context;

		public GetSpanDetailsTool(SpanToolContext context)
		{
			_context = context;
		}

		public override string Name => "GetSpanDetails";

		public override string Description => "Gets detailed information about a specific span including all OpenTelemetry attributes and stack traces. Checks local temporary storage first (for recently streamed/ingested spans with full fidelity), then falls back to the APM server API for tag data. Local results include the full Span DTO with attributes, events, and status. API results include span tags (key-value pairs). Use a SpanId obtained from GetTraceSpans or from a trace/log entry.";

		public override async Task<ToolResult> ExecuteAsync(SpanDetailsParameters parameters, CancellationToken cancellationToken = default)
		{
			_context.ApmContext.Logger.LogInformation("<color=cyan>[Tool]</color> {ToolName} spanId={SpanId}", Name, parameters.SpanId);
			try
			{
				// This also catches an empty string, so neither the storage query nor the server
				// call ever receives a blank id.
				if (string.IsNullOrEmpty(parameters.SpanId))
					return ToolResult.Failure("SpanId is required.");

				// Try local storage first
				var localSpan = await TryGetFromLocalStorageAsync(parameters.SpanId, cancellationToken);
				// A locally cached span wins even when the server has data too. The JSON is tagged
				// "local" so the reader knows which shape follows: a full Span here, tags only
				// from the API.
				if (localSpan != null)
				{
					return ToolResult.Success(System.Text.Json.JsonSerializer.Serialize(
						new { source = "local", data = localSpan }));
				}

				// Fall back to API
				var apiResult = await TryGetFromApiAsync(parameters.SpanId, cancellationToken);
				if (apiResult != null)
					return ToolResult.Success(apiResult);

				// This is reached both when the span is truly absent and when either lookup threw,
				// because both helpers turn exceptions into null.
				return ToolResult.Failure($"Span with ID '{parameters.SpanId}' not found in local storage or APM server.");
			}
			catch (Exception ex)
			{
				return ToolResult.Failure(ex.Message);
			}
		}

		async Task<Span> TryGetFromLocalStorageAsync(string spanId, CancellationToken cancellationToken)
		{
			if (_context.StorageProvider == null)
				return null;

			try
			{
				var repository = _context.StorageProvider.GetRepository<Span>();
				Expression<Func<Span, bool>> predicate = m => m.SpanId == spanId;
				// Only the first match is returned. If several cached spans share the id, the
				// others are ignored.
				await foreach (var span in repository.FindAsync(
					predicate,
					cancellationToken: cancellationToken))
				{
					return span;
				}
			}
			catch (Exception)
			{
				// Local storage may not be available or the span hasn't been ingested yet
			}

			return null;
		}

		async Task<string> TryGetFromApiAsync(string spanId, CancellationToken cancellationToken)
		{
			try
			{
				var client = _context.ApmContext.GetClient();
				var gsid = _context.ApmContext.GetGridSecondaryId();
				// The cancellation token is not passed to this call.
				var spanTags = await client.GetTraceSpanTagsAsync(gsid, spanId);
				return System.Text.Json.JsonSerializer.Serialize(
					new { source = "api", spanId, tags = spanTags });
			}
			catch (Exception)
			{
				return null;
			}
		}

		public AssistantAction GetActionSummary(object parameters, ToolResult result)
		{
			var spanParams = parameters as SpanDetailsParameters;
			return new AssistantAction
			{
				Description = result.IsSuccess
					? $"Retrieved span details for {spanParams?.SpanId}"
					: $"Failed to get span details for {spanParams?.SpanId}",
				Category = ActionCategory.DataAccess,
				Success = result.IsSuccess
			};
		}
	}
}
