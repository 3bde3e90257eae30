/*
 * Turns one span's attributes into a Gen AI usage record. It detects a provider, picks a model
 * name, parses the input and output token counts, and prices them through GenAiPricing.Find. Spans
 * without a provider attribute come back as a default Result with IsGenAi false. Models with no
 * price entry still report their tokens, with CostKnown false, and are warned about once per
 * distinct name.
 */
using System;
using System.Collections.Generic;
using IF.APM.Dto.Adx.Data;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.GenAi
{
    /// <summary>
    /// Computes per-call Gen AI cost from a span's tokens + model against <see cref="GenAiPricing"/>.
    /// </summary>
    public class GenAiCostCalculator
    {
        private readonly GenAiPricing _pricing;
        /// <summary>
        /// Names already warned about. HashSet.Add returns false for a repeat, so each unknown
        /// model logs at most once per instance, and names are compared case-sensitively.
        /// </summary>
        private readonly HashSet<string> _unknownModelsLogged = new HashSet<string>();

        public GenAiCostCalculator(GenAiPricing pricing)
        {
            _pricing = pricing ?? new GenAiPricing();
        }

        public Result Evaluate(Span span)
        {
            var attributes = MergeAttributes(span.ResourceAttributes, span.Attributes);

            if (attributes == null)
            {
                return default;
            }

            // The provider.name key wins, and gen_ai.system is read only when it is absent. A key
            // that is present but holds null still counts as Gen AI and leaves System empty.
            if (!attributes.TryGetValue("gen_ai.provider.name", out var provider)
                && !attributes.TryGetValue("gen_ai.system", out provider))
            {
                return default;
            }

            var result = new Result
            {
                IsGenAi = true,
                System = provider?.ToString() ?? string.Empty,
            };

            // The response model outranks the request model. An empty name makes Find return null,
            // so the cost stays unknown.
            if (attributes.TryGetValue("gen_ai.response.model", out var model) && model != null)
            {
                result.Model = model.ToString();
            }
            else if (attributes.TryGetValue("gen_ai.request.model", out var requestModel) && requestModel != null)
            {
                result.Model = requestModel.ToString();
            }
            else
            {
                result.Model = string.Empty;
            }

            if (attributes.TryGetValue("gen_ai.usage.input_tokens", out var input) && input != null)
            {
                // A missing, null or unparsable value, such as "12.5", leaves the count at 0.
                long.TryParse(input.ToString(), out result.InputTokens);
            }

            if (attributes.TryGetValue("gen_ai.usage.output_tokens", out var output) && output != null)
            {
                long.TryParse(output.ToString(), out result.OutputTokens);
            }

            var entry = _pricing.Find(result.Model);

            if (entry != null)
            {
                // Rates are per million tokens, so 1,000 input at 3.0 plus 500 output at 15.0
                // gives 0.003 + 0.0075 = 0.0105.
                result.CostUsd = ((double)result.InputTokens * entry.InputPerMtok / 1_000_000d)
                               + ((double)result.OutputTokens * entry.OutputPerMtok / 1_000_000d);
                result.CostKnown = true;
            }
            else
            {
                result.CostKnown = false;

                if (!string.IsNullOrEmpty(result.Model) && _unknownModelsLogged.Add(result.Model))
                {
                    Debug.LogWarning($"[GenAiCostCalculator] Unknown model '{result.Model}' — showing tokens only, no cost.");
                }
            }

            return result;
        }

        /// <summary>Merges resource and span attributes. For the same key, the span's value wins.</summary>
        private static IDictionary<string, object> MergeAttributes(IDictionary<string, object> resource, IDictionary<string, object> span)
        {
            // With one side null, the other dictionary is returned as is, not copied. With both
            // null the result is null, which Evaluate treats as not Gen AI.
            if (resource == null) return span;
            if (span == null) return resource;
            var merged = new Dictionary<string, object>(resource);
            foreach (var kvp in span) merged[kvp.Key] = kvp.Value;
            return merged;
        }

        public struct Result
        {
            public bool IsGenAi;
            public string Model;
            public string System;
            public long InputTokens;
            public long OutputTokens;
            public double CostUsd;
            public bool CostKnown;
        }
    }
}
