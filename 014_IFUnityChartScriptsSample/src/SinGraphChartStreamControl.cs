using System;
using System.Collections.Generic;

using UnityEngine;

using ChartAndGraph;

namespace IF.Unity.Chart.Scripts.Sample
{
    public class SinGraphChartStreamControl : MonoBehaviour
    {
        public GraphChart Graph;
        public List<string> Categories = new List<string>();
        public int TotalPoints = 5;
        private float lastTime, lastX;

        void Start()
        {
            if (Graph == null) // the ChartGraph info is obtained via the inspector
                return;

            // Backfill starts 3 seconds per point in the past and moves toward now by 0 to 3
            // seconds per point, so the timestamps never decrease. With 5 points it starts at 15
            // seconds ago.
            float seed = 3f * TotalPoints;
            Graph.DataSource.StartBatch(); // calling StartBatch allows changing the graph data without redrawing the graph for every change
            foreach (var category in Categories)
            {
                Graph.DataSource.ClearCategory(category);
            }
            for (int i = 0; i < TotalPoints; i++)
            {
                for (int j = 0; j < Categories.Count; j++)
                {
                    // The amplitude grows by 10 per series, 10 for the first and 20 for the
                    // second, so the lines stay apart.
                    Graph.DataSource.AddPointToCategory(Categories[j], DateTime.Now - TimeSpan.FromSeconds(seed), Mathf.Sin(UnityEngine.Random.value) * (10 + j * 10), -1);
                }
                seed = seed - UnityEngine.Random.value * 3;
                lastX = seed;
            }
            Graph.DataSource.EndBatch(); // end the batch. this command will cause the Graph chart to redraw itself
        }

        void Update()
        {
            if (Graph == null)
                return;

            for (int i = 0; i < Categories.Count; i++)
            {
                // Every series gets one point per frame at the same sine phase, scaled by the same
                // per-series amplitude as the backfill.
                Graph.DataSource.AddPointToCategoryRealtime(Categories[i], DateTime.Now, Mathf.Sin(Time.realtimeSinceStartup) * (10 + i * 10), 0, -1);
            }
        }
    }
}
