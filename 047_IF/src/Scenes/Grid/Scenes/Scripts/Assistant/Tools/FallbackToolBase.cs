using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools;

/// <summary>
/// Wraps an API call with a realtime fallback that is used only when the API is unreachable or its
/// result is empty.
/// </summary>
public abstract class FallbackToolBase<TParams> : ToolBase<TParams>, IToolWithActionSummary
	where TParams : class, new()
{
	protected readonly ApmToolContext Context;

	/// <summary>
	/// Executes the API call; the implementation should throw on HTTP/client failures.
	/// Exceptions are checked against FallbackPolicy so turn cancellation is never masked
	/// by the fallback below: it must propagate as cancellation, not be swallowed into
	/// stale data.
	/// </summary>
	protected abstract Task<string> ExecuteApiAsync(TParams parameters, CancellationToken cancellationToken);
	protected abstract bool IsEmptyResult(string json);
	protected abstract object? BuildFallback(IFacilityDataSource dataSource, TParams parameters);
	protected abstract string ActionDescription { get; }

	protected FallbackToolBase(ApmToolContext context)
	{
		this.Context = context ?? throw new ArgumentNullException(nameof(context));
	}

	public override async Task<ToolResult> ExecuteAsync(TParams parameters, CancellationToken cancellationToken = default)
	{
		try
		{
			var json = await ExecuteApiAsync(parameters, cancellationToken);

			// An empty result with no fallback still returns as success with the empty JSON, not
			// as a failure.
			if (IsEmptyResult(json))
			{
				var realtime = TryBuildFallback(parameters);
				if (realtime != null)
				{
					this.Context.Logger.LogInformation("[Tool] {ToolName} API returned empty — using realtime fallback", Name);
					return ToolResult.Success(JsonSerializer.Serialize(realtime));
				}
			}

			return ToolResult.Success(json);
		}
		catch (Exception ex)
		{
			// Only failures the policy classes as unreachable may fall back; cancellation and
			// refusals are returned as failures.
			if (!FallbackPolicy.AllowsFallback(ex, cancellationToken))
			{
				// Turn cancellation, or a reply the API reached and refused/rejected:
				// a realtime fallback here would answer stale data as a fresh result.
				this.Context.Logger.LogInformation("[Tool] {ToolName} API refused or rejected the call — no fallback: {Error}",
					Name, ex.Message);
				return ToolResult.Failure(ex.Message);
			}

			var realtime = TryBuildFallback(parameters);
			if (realtime != null)
			{
				this.Context.Logger.LogInformation("[Tool] {ToolName} API unreachable — using realtime fallback: {Error}",
					Name, ex.Message);
				return ToolResult.Success(JsonSerializer.Serialize(realtime));
			}

			// With no usable local data the original API error is reported.
			return ToolResult.Failure(ex.Message);
		}
	}

	private object? TryBuildFallback(TParams parameters)
	{
		// A missing or unavailable data source means no fallback, never an exception.
		if (this.Context.FacilityDataSource == null || !this.Context.FacilityDataSource.IsAvailable)
			return null;

		try
		{
			// Errors in a subclass's fallback are logged and treated as no fallback so they cannot
			// hide the API outcome.
			return BuildFallback(this.Context.FacilityDataSource, parameters);
		}
		catch (Exception ex)
		{
			this.Context.Logger.LogWarning("[Tool] {ToolName} realtime fallback failed: {Error}", Name, ex.Message);
			return null;
		}
	}

	public AssistantAction GetActionSummary(object parameters, ToolResult result)
	{
		return new AssistantAction
		{
			Description = result.IsSuccess
				? ActionDescription
				: $"Failed: {ActionDescription}",
			Category = ActionCategory.Analysis,
			Success = result.IsSuccess
		};
	}
}
