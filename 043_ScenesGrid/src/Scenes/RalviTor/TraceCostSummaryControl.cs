/*
 * Shows a running LLM cost summary for the trace loaded in the enclosing Diagnostics room. On
 * enable it finds the parent DiagnosticsRalviTorControl and starts a coroutine that rebuilds the
 * text every two seconds, after an initial two-second wait. Each rebuild passes every span from
 * the room's TraceDataService through GenAiCostCalculator and sums cost and tokens over the GenAI
 * spans, both overall and per model. It then writes a TextMeshPro rich-text block into TextValue.
 */
using System.Collections;
using System.Linq;
using System.Text;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using NaughtyAttributes;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Displays LLM cost summary for the current trace in the DiagnosticsRalviTor.
    /// Shows total cost and breakdown by model.
    /// </summary>
    public class TraceCostSummaryControl : StrictMonoBehaviour
    {
        [Required]
        public TMP_Text TextValue;

        private readonly GenAiCostCalculator _calculator = new GenAiCostCalculator(new GenAiPricing());
        /// <summary>
        /// A single WaitForSeconds instance is reused for every yield instead of allocating one per
        /// cycle.
        /// </summary>
        private readonly YieldInstruction _waitTwoSeconds = new WaitForSeconds(2);
        private DiagnosticsRalviTorControl _ralviTor;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Looked up once per enable; Unity also checks this object itself. If none is found,
            // every update returns early and the text keeps its last value.
            _ralviTor = GetComponentInParent<DiagnosticsRalviTorControl>();
            StartCoroutine(Updater());
        }

        private IEnumerator Updater()
        {
            // The first refresh comes two seconds after enable, not immediately.
            yield return _waitTwoSeconds;
            yield return this.WhileApplicationPlaying(() =>
            {
                UpdateCostDisplay();
                return _waitTwoSeconds;
            });
        }

        private void UpdateCostDisplay()
        {
            // Missing wiring leaves the text untouched, while an empty trace, below, blanks it.
            if (_ralviTor == null || _ralviTor.TraceDataService == null || TextValue == null)
                return;

            var spans = _ralviTor.TraceDataService.Spans;
            if (spans == null || spans.Count == 0)
            {
                TextValue.text = string.Empty;
                return;
            }

            double totalCost = 0;
            long totalInput = 0;
            long totalOutput = 0;
            int genAiCount = 0;
            var byModel = new System.Collections.Generic.Dictionary<string, (double cost, long input, long output, int count)>();

            bool allKnown = true;
            foreach (var span in spans)
            {
                var result = _calculator.Evaluate(span);
                if (!result.IsGenAi) continue;

                genAiCount++;
                totalInput += result.InputTokens;
                totalOutput += result.OutputTokens;
                totalCost += result.CostUsd;

                // An unknown price still adds its CostUsd to the totals, but marks the sum as
                // approximate.
                if (!result.CostKnown) allKnown = false;

                // Null or empty model names are grouped under "unknown".
                var modelKey = !string.IsNullOrEmpty(result.Model) ? result.Model : "unknown";
                if (byModel.TryGetValue(modelKey, out var existing))
                {
                    // The tuple is a value, so the updated sums are written back as a new tuple
                    // rather than changed in place.
                    byModel[modelKey] = (existing.cost + result.CostUsd, existing.input + result.InputTokens, existing.output + result.OutputTokens, existing.count + 1);
                }
                else
                {
                    byModel[modelKey] = (result.CostUsd, result.InputTokens, result.OutputTokens, 1);
                }
            }

            if (genAiCount == 0)
            {
                TextValue.text = "No LLM cost for this trace";
                return;
            }

            var sb = new StringBuilder();
            // A total of 0.012345 gives "$0.0123", or "~$0.0123" when any call's cost was unknown.
            var costDisplay = allKnown ? $"${totalCost:F4}" : $"~${totalCost:F4}";
            sb.AppendLine($"<color=#FFD700><b>Trace GenAI Cost: {costDisplay}</b></color>");
            sb.AppendLine();
            // One call prints "1 GenAI call"; three print "3 GenAI calls".
            sb.AppendLine($"{genAiCount} GenAI call{(genAiCount != 1 ? "s" : "")}");
            sb.AppendLine($"Tokens: {FormatTokens(totalInput)} in / {FormatTokens(totalOutput)} out");
            sb.AppendLine();

            if (byModel.Count > 0)
            {
                sb.AppendLine("<b>By Model:</b>");
                // Lists the most expensive model first.
                foreach (var kvp in byModel.OrderByDescending(m => m.Value.cost))
                {
                    var (cost, input, output, count) = kvp.Value;
                    // A model with zero cost shows a dash instead of $0.0000.
                    var modelCost = cost > 0 ? $"${cost:F4}" : "—";
                    // The token figure is input plus output combined.
                    sb.AppendLine($"  {kvp.Key}: {modelCost} ({count}x, {FormatTokens(input + output)} tok)");
                }
            }

            TextValue.text = sb.ToString();
        }

        private static string FormatTokens(long tokens)
        {
            // Both thresholds are strict. 1000 prints "1000", 1500 prints "1.5K", 1_000_000 prints
            // "1000.0K" and 2_500_000 prints "2.5M".
            if (tokens > 1_000_000) return $"{tokens / 1_000_000.0:F1}M";
            if (tokens > 1000) return $"{tokens / 1000.0:F1}K";
            return tokens.ToString();
        }
    }
}
