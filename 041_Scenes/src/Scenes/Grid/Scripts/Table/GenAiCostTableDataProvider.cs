/*
 * Summarises generative-AI token use and cost for the enclosing facility. After an initial
 * five-second wait, it repeats every five seconds, but only while the facility reports GenAI
 * activity. Each cycle takes a statistics snapshot and rebuilds at most two rows: an all-models
 * total row, and a rate row with per-call averages and cost per second. FormatCost and
 * FormatTokens shorten the numbers for the cells.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using Span = IF.APM.Dto.Adx.Data.Span;
using YieldInstruction = UnityEngine.YieldInstruction;

namespace Scenes.Grid.Scripts.Table;

public class GenAiCostTableDataProvider : TableDataProviderControl
{
    private class ModelAccumulator
    {
        public long InputTokens;
        public long OutputTokens;
        public double CostUsd;
        public bool CostKnown;
        public int Calls;
    }

    private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
    private readonly GenAiCostCalculator _calculator = new(new GenAiPricing());
    private readonly ConcurrentDictionary<string, ModelAccumulator> _modelStats = new();
    private bool _subscribed;
    private GenericFacilityControl _facility;

    protected override void OnEnable()
    {
        base.OnEnable();
        _facility = GetComponentInParent<GenericFacilityControl>();
        StartCoroutine(BackgroundUpdater());
    }

    private IEnumerator BackgroundUpdater()
    {
        yield return _waitFiveSeconds;
        yield return this.WhileApplicationPlaying(() =>
        {
            // The activity check here keeps the coroutine idle for facilities with no GenAI
            // traffic.
            if (_facility != null && _facility.HasGenAiActivity)
            {
                SubscribeIfNeeded();
                UpdateSnapShot();
            }

            return _waitFiveSeconds;
        });
    }

    private void SubscribeIfNeeded()
    {
    }

    private void UpdateSnapShot()
    {
        // This check is repeated, so a direct call is also guarded.
        if (_facility == null || !_facility.HasGenAiActivity) return;

        var snap = _facility.Statistics.GetSnapshot(60);
        // With no tokens there is nothing to show, so the previous rows are kept.
        if (snap.GenAiTotalTokens == 0) return;

        var rows = new List<IEnumerable<TableContent>>();

        // Summary row: totals across all models
        var costStr = snap.GenAiCostUsd > 0 ? FormatCost(snap.GenAiCostUsd) : "—";
        rows.Add(new[]
        {
            new TableContent(new Color(1f, 0.84f, 0f), "All Models"),
            new TableContent(FormatTokens(snap.GenAiInputTokens)),
            new TableContent(FormatTokens(snap.GenAiOutputTokens)),
            new TableContent(new Color(1f, 0.84f, 0f), costStr),
            new TableContent(snap.TotalSpans.ToString())
        });

        // Rate row
        if (snap.GenAiCostPerSecond > 0)
        {
            // Math.Max avoids division by zero when there are no spans, and the integer division
            // truncates, so 1050 input tokens over 4 spans gives "262 avg/call".
            rows.Add(new[]
            {
                new TableContent(new Color(0.8f, 0.8f, 0.8f), "Rate"),
                new TableContent($"{snap.GenAiInputTokens / Math.Max(1, snap.TotalSpans)} avg/call"),
                new TableContent($"{snap.GenAiOutputTokens / Math.Max(1, snap.TotalSpans)} avg/call"),
                new TableContent(new Color(1f, 0.84f, 0f), FormatCost(snap.GenAiCostPerSecond) + "/s"),
                new TableContent(string.Empty)
            });
        }

        UpdateBindings(rows);
    }

    private static string FormatCost(double usd)
    {
        // Smaller costs get more decimals, so 0.0005 gives "$0.000500", 0.25 gives "$0.250" and
        // 12.3 gives "$12.30".
        if (usd < 0.001) return $"${usd:F6}";
        if (usd < 0.01) return $"${usd:F4}";
        if (usd < 1.0) return $"${usd:F3}";
        return $"${usd:F2}";
    }

    private static string FormatTokens(long tokens)
    {
        // The comparisons are strict, so 1000 stays "1000" while 1_500_000 gives "1.5M".
        if (tokens > 1_000_000) return $"{tokens / 1_000_000.0:F1}M";
        if (tokens > 1_000) return $"{tokens / 1_000.0:F1}K";
        return tokens.ToString();
    }
}
