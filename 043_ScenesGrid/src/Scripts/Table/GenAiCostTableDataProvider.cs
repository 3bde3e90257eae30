/*
 * Every five seconds, after an initial five-second wait, this fills a table with generative-AI
 * token and cost usage for the facility found in its parents. While that facility shows as a
 * phantom, the rows come from ReadPhantomUsage, with a message row when no tokens were used;
 * otherwise they come from a statistics snapshot, and only once the facility reports Gen AI
 * activity. Both paths end in ShowUsage, which rebuilds the whole table. _showingPhantom records
 * that phantom rows are on screen, so they are cleared once when the facility turns live.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public class GenAiCostTableDataProvider : TableDataProviderControl
    {
        readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
        readonly GenAiCostCalculator _calculator = new GenAiCostCalculator(new GenAiPricing());
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, ModelAccumulator> _modelStats = new();

        class ModelAccumulator
        {
            public long InputTokens;
            public long OutputTokens;
            public double CostUsd;
            public bool CostKnown;
            public int Calls;
        }

        /// <summary>
        /// Looked up once in OnEnable; if it is null, each tick leaves the table unchanged.
        /// </summary>
        GenericFacilityControl _facility;
        bool _subscribed;
        /// <summary>
        /// Set on every phantom tick and reset on the first live tick, so the table is emptied only
        /// once per change of state.
        /// </summary>
        bool _showingPhantom;

        protected override void OnEnable()
        {
            base.OnEnable();
            _facility = GetComponentInParent<GenericFacilityControl>();
            StartCoroutine(BackgroundUpdater());
        }

        IEnumerator BackgroundUpdater()
        {
            yield return _waitFiveSeconds;
            yield return this.WhileApplicationPlaying(() =>
            {
                if (_facility != null && _facility.ShowsAsPhantom)
                {
                    // A phantom shows its own usage, or that there is none.
                    _showingPhantom = true;
                    UpdatePhantomSnapShot();
                    return _waitFiveSeconds;
                }

                // Became live while we were showing the phantom message: drop it
                // rather than waiting on the first fresh gen_ai span to repopulate.
                if (_showingPhantom)
                {
                    _showingPhantom = false;
                    UpdateBindings(Array.Empty<IEnumerable<TableContent>>());
                }

                // A live facility with no Gen AI activity gets no update, so the rows already on
                // screen stay as they are.
                if (_facility != null && _facility.HasGenAiActivity)
                {
                    SubscribeIfNeeded();
                    UpdateSnapShot();
                }
                return _waitFiveSeconds;
            });
        }

        void SubscribeIfNeeded()
        {
        }

        void UpdateSnapShot()
        {
            if (_facility == null) return;
            if (!_facility.HasGenAiActivity) return;

            var snap = _facility.Statistics.GetSnapshot(60);
            // With zero tokens this returns before ShowUsage, so the previous rows are kept rather
            // than cleared.
            if (snap.GenAiTotalTokens == 0) return;

            ShowUsage(snap);
        }

        void UpdatePhantomSnapShot()
        {
            // The phantom reading has the same Snapshot type as the live one, so ShowUsage formats
            // both in the same way.
            var snap = _facility.ReadPhantomUsage();
            if (snap.GenAiTotalTokens == 0)
            {
                var row = PhantomScreenRows.Message("No AI use in last min", 5);
                UpdateBindings(new[] { row.Cells });
                return;
            }
            ShowUsage(snap);
        }

        void ShowUsage(ServiceStatisticsBuffer.Snapshot snap)
        {
            // The "All Models" row is always added; the cost cell shows a dash when the cost is
            // zero or negative.
            var cells = new List<IEnumerable<TableContent>>();

            // Header row
            var cost = snap.GenAiCostUsd > 0 ? FormatCost(snap.GenAiCostUsd) : "—";
            // The Req column for All Models holds the Gen AI calls, which also divide the averages in
            // the Rate row.
            cells.Add(new TableContent[]
            {
                new(new Color(1f, 0.84f, 0f), "All Models"),
                new(FormatTokens(snap.GenAiInputTokens)),
                new(FormatTokens(snap.GenAiOutputTokens)),
                new(new Color(1f, 0.84f, 0f), cost),
                new(snap.GenAiCalls.ToString()), // "All Models" row - call count in Req column
            });

            // Rate row from fleet snapshot
            if (snap.GenAiCostPerSecond > 0)
            {
                // Math.Max keeps the division valid when there are no calls, e.g. 1200 input
                // tokens over 4 calls gives "300 avg/call".
                cells.Add(new TableContent[]
                {
                    new(new Color(0.8f, 0.8f, 0.8f), "Rate"),
                    new($"{snap.GenAiInputTokens / Math.Max(1, snap.GenAiCalls)} avg/call"),
                    new($"{snap.GenAiOutputTokens / Math.Max(1, snap.GenAiCalls)} avg/call"),
                    new(new Color(1f, 0.84f, 0f), $"{FormatCost(snap.GenAiCostPerSecond)}/s"),
                    new(string.Empty),
                });
            }

            // This replaces the whole table with one row, or two when the cost per second is
            // positive.
            UpdateBindings(cells);
        }

        /// <summary>
        /// Smaller amounts get more decimals so they never round to zero, e.g. 0.0005 gives
        /// "$0.000500", 0.005 gives "$0.0050", 0.5 gives "$0.500" and 12.3 gives "$12.30".
        /// </summary>
        static string FormatCost(double usd)
        {
            if (usd < 0.001) return $"${usd:F6}";
            if (usd < 0.01) return $"${usd:F4}";
            if (usd < 1) return $"${usd:F3}";
            return $"${usd:F2}";
        }

        /// <summary>
        /// The tests are strictly greater than, so 1000 prints "1000", 1500 prints "1.5K" and
        /// 2,500,000 prints "2.5M".
        /// </summary>
        static string FormatTokens(long tokens)
        {
            if (tokens > 1_000_000) return $"{tokens / 1_000_000.0:F1}M";
            if (tokens > 1_000) return $"{tokens / 1_000.0:F1}K";
            return tokens.ToString();
        }
    }
}
