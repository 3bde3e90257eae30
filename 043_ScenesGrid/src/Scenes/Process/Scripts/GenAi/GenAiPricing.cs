/*
 * Holds per-model prices in USD per million input and output tokens and resolves a model name to
 * one entry. Find builds a case-insensitive dictionary from Models on first use and tries an exact
 * match. Failing that, it takes the longest key that is a prefix of the name or that the name is a
 * prefix of. GenAiCostCalculator multiplies the returned rates by token counts.
 * GenAiPricingProviderControl loads the table from an encrypted file and passes it to
 * GenericFacilityControl.
 */
using System;
using System.Collections.Generic;
using IF.Unity.IO.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.GenAi
{
    /// <summary>
    /// Default USD-per-MTok pricing for known Gen AI models. Lookup is case-insensitive exact-match
    /// first, then longest-prefix fallback (so "gpt-4o-2024-08-06" matches "gpt-4o").
    /// </summary>
    [Serializable]
    public class GenAiPricing
    {
        /// <summary>
        /// Built-in entries present on every new instance. Names that share a stem, such as
        /// "gpt-4o" and "gpt-4o-mini", rely on the exact-match and longest-match rules in Find to
        /// resolve to the right entry.
        /// </summary>
        public List<ModelPrice> Models = new()
        {
            new ModelPrice { Model = "claude-opus-4-5", InputPerMtok = 15.0, OutputPerMtok = 75.0 },
            new ModelPrice { Model = "claude-sonnet-4-5", InputPerMtok = 3.0, OutputPerMtok = 15.0 },
            new ModelPrice { Model = "claude-haiku-4-5", InputPerMtok = 0.8, OutputPerMtok = 4.0 },
            new ModelPrice { Model = "claude-opus-4", InputPerMtok = 15.0, OutputPerMtok = 75.0 },
            new ModelPrice { Model = "claude-sonnet-4", InputPerMtok = 3.0, OutputPerMtok = 15.0 },
            new ModelPrice { Model = "claude-haiku-4", InputPerMtok = 0.8, OutputPerMtok = 4.0 },
            new ModelPrice { Model = "claude-3-5-sonnet", InputPerMtok = 3.0, OutputPerMtok = 15.0 },
            new ModelPrice { Model = "claude-3-5-haiku", InputPerMtok = 0.8, OutputPerMtok = 4.0 },

            new ModelPrice { Model = "gpt-5.4", InputPerMtok = 2.5, OutputPerMtok = 10.0 },
            new ModelPrice { Model = "gpt-5.4-mini", InputPerMtok = 0.15, OutputPerMtok = 0.6 },
            new ModelPrice { Model = "gpt-5.1", InputPerMtok = 5.0, OutputPerMtok = 15.0 },
            new ModelPrice { Model = "gpt-5.1-codex", InputPerMtok = 2.5, OutputPerMtok = 10.0 },
            new ModelPrice { Model = "gpt-4o", InputPerMtok = 2.5, OutputPerMtok = 10.0 },
            new ModelPrice { Model = "gpt-4o-mini", InputPerMtok = 0.15, OutputPerMtok = 0.6 },
            new ModelPrice { Model = "gpt-4-turbo", InputPerMtok = 10.0, OutputPerMtok = 30.0 },
            new ModelPrice { Model = "gpt-4", InputPerMtok = 30.0, OutputPerMtok = 60.0 },
            new ModelPrice { Model = "o1", InputPerMtok = 15.0, OutputPerMtok = 60.0 },
            new ModelPrice { Model = "o1-mini", InputPerMtok = 3.0, OutputPerMtok = 12.0 },
            new ModelPrice { Model = "o3-mini", InputPerMtok = 1.1, OutputPerMtok = 4.4 },

            new ModelPrice { Model = "DeepSeek-V3", InputPerMtok = 0.27, OutputPerMtok = 1.10 },
            new ModelPrice { Model = "grok-4", InputPerMtok = 3.0, OutputPerMtok = 15.0 },
            new ModelPrice { Model = "Mistral-Large", InputPerMtok = 2.0, OutputPerMtok = 6.0 },
            new ModelPrice { Model = "Cohere-rerank", InputPerMtok = 2.0, OutputPerMtok = 2.0 },
            new ModelPrice { Model = "embed-v4", InputPerMtok = 0.10, OutputPerMtok = 0.0 },
            new ModelPrice { Model = "gemini-2.0-flash", InputPerMtok = 0.10, OutputPerMtok = 0.40 },
            new ModelPrice { Model = "gemini-1.5-pro", InputPerMtok = 1.25, OutputPerMtok = 5.00 },
            new ModelPrice { Model = "gemini-1.5-flash", InputPerMtok = 0.075, OutputPerMtok = 0.30 },
        };

        /// <summary>
        /// Built on the first non-empty Find and never rebuilt, so edits to Models made after that
        /// point are not seen by lookups.
        /// </summary>
        private Dictionary<string, ModelPrice> _lookup;

        public ModelPrice Find(string model)
        {
            if (string.IsNullOrEmpty(model))
            {
                return null;
            }

            _lookup ??= BuildLookup();

            if (_lookup.TryGetValue(model, out var exact))
            {
                return exact;
            }

            ModelPrice best = null;
            var bestLength = -1;
            foreach (var kvp in _lookup)
            {
                // Matches work in either direction. A name "o1-mini-x" matches keys "o1" and
                // "o1-mini" and keeps the longer one. A bare "o3" matches "o3-mini" because that
                // key starts with it. The strict > keeps the first key seen among keys of equal
                // length.
                if ((model.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase)
                    || kvp.Key.StartsWith(model, StringComparison.OrdinalIgnoreCase))
                    && kvp.Key.Length > bestLength)
                {
                    best = kvp.Value;
                    bestLength = kvp.Key.Length;
                }
            }

            // Null when no key overlaps the name in either direction, which the calculator reports
            // as an unknown cost.
            return best;
        }

        private Dictionary<string, ModelPrice> BuildLookup()
        {
            var dict = new Dictionary<string, ModelPrice>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in Models)
            {
                // Indexer assignment lets a later duplicate replace an earlier one instead of
                // throwing. Under the ignore-case comparer, names that differ only in case count
                // as duplicates.
                dict[entry.Model] = entry;
            }

            return dict;
        }

        [Serializable]
        public class ModelPrice
        {
            public string Model = string.Empty;
            public double InputPerMtok;
            public double OutputPerMtok;
        }
    }

    public class GenAiPricingProviderControl : EncryptedFileControl<GenAiPricing>
    {
        protected override string FileName => "genai-pricing.json";

        protected override void Load()
        {
            // Value is read only after base.Load has run. Save is called next, and then the model
            // count is logged and the table is passed to GenericFacilityControl.SetGenAiPricing.
            base.Load();
            Save();
            Debug.Log($"[GenAiPricing] Loaded {Value.Models.Count} model prices from {FileName}");
            GenericFacilityControl.SetGenAiPricing(Value);
        }
    }
}
