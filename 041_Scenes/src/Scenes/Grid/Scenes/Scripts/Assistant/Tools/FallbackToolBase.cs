using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Base class for APM tools that fall back to realtime FacilityDataSource
    /// when the API returns empty or fails.
    /// </summary>
    public abstract class FallbackToolBase<TParams> : ToolBase<TParams>, IToolWithActionSummary
        where TParams : class, new()
    {
        /// <summary>
        /// Subclasses read the APM client, the logger and the data source through this field.
        /// </summary>
        protected readonly ApmToolContext Context;

        protected FallbackToolBase(ApmToolContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// The realtime data is used in two cases: the API result is empty, or the API call throws.
        /// If there is no fallback data, the empty API result or the original error is returned.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(TParams parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var json = await ExecuteApiAsync(parameters, cancellationToken);

                // An empty result with no fallback available still succeeds, carrying the empty
                // JSON as it came.
                if (IsEmptyResult(json))
                {
                    var fallback = TryBuildFallback(parameters);
                    if (fallback != null)
                    {
                        Context.Logger.LogInformation("[Tool] {ToolName} API returned empty — using realtime fallback", Name);
                        return ToolResult.Success(JsonSerializer.Serialize(fallback));
                    }
                }

                return ToolResult.Success(json);
            }
            catch (Exception ex)
            {
                // The fallback is tried for any exception, including cancellation, so a cancelled
                // call can still return realtime data.
                var fallback = TryBuildFallback(parameters);
                if (fallback != null)
                {
                    Context.Logger.LogInformation("[Tool] {ToolName} API failed — using realtime fallback: {Error}", Name, ex.Message);
                    return ToolResult.Success(JsonSerializer.Serialize(fallback));
                }

                // The failure message is the API's own error, not one from the fallback.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Execute the API call and return the raw JSON result.
        /// </summary>
        protected abstract Task<string> ExecuteApiAsync(TParams parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Determine whether the API result JSON represents an empty response.
        /// </summary>
        protected abstract bool IsEmptyResult(string json);

        /// <summary>
        /// Build a fallback result from the realtime data source.
        /// Return null if no fallback data is available.
        /// </summary>
        protected abstract object? BuildFallback(
            global::Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource.IFacilityDataSource dataSource,
            TParams parameters);

        /// <summary>
        /// Safe wrapper — never lets fallback errors propagate.
        /// </summary>
        private object? TryBuildFallback(TParams parameters)
        {
            // A missing or unavailable data source skips the fallback without calling the
            // subclass.
            if (Context.FacilityDataSource == null || !Context.FacilityDataSource.IsAvailable)
                return null;

            try
            {
                return BuildFallback(Context.FacilityDataSource, parameters);
            }
            catch (Exception fallbackEx)
            {
                // Logged as a warning so a broken fallback shows up without hiding the original
                // API result or error.
                Context.Logger.LogWarning("[Tool] {ToolName} realtime fallback failed: {Error}", Name, fallbackEx.Message);
                return null;
            }
        }

        /// <summary>
        /// Sealed behavior for all subclasses: they supply only the wording, through
        /// ActionDescription.
        /// </summary>
        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? ActionDescription : $"Failed: {ActionDescription}",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };

        protected abstract string ActionDescription { get; }
    }
}
