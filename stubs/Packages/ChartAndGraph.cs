// Stand-in for the Chart And Graph asset (namespace ChartAndGraph): a GraphChart whose DataSource keeps the points
// of each category, as the asset does between redraws. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChartAndGraph
{
    public class GraphChart : MonoBehaviour
    {
        public GraphData DataSource { get; } = new GraphData();
    }

    public class GraphData
    {
        private readonly Dictionary<string, List<(DateTime x, double y)>> _points = new Dictionary<string, List<(DateTime, double)>>();

        public IReadOnlyList<(DateTime x, double y)> Points(string category)
            => _points.TryGetValue(category, out var list) ? list : (IReadOnlyList<(DateTime, double)>)Array.Empty<(DateTime, double)>();

        /// <summary>The asset redraws once at EndBatch rather than per point; there is nothing to draw here.</summary>
        public void StartBatch() { }
        public void EndBatch() { }
        public void ClearCategory(string category) => _points.Remove(category);

        /// <summary>Categories are set up in the asset's inspector; only those can take points.</summary>
        public void AddCategory(string category) => _points.TryAdd(category, new List<(DateTime, double)>());
        public bool HasCategory(string category) => _points.ContainsKey(category);

        public void AddPointToCategory(string category, DateTime x, double y, double pointSize = -1) => Add(category, x, y);

        public void AddPointToCategoryRealtime(string category, DateTime x, double y, double slideTime = 0, double pointSize = -1) => Add(category, x, y);

        private void Add(string category, DateTime x, double y)
        {
            if (!_points.TryGetValue(category, out var list)) _points[category] = list = new List<(DateTime, double)>();
            list.Add((x, y));
        }
    }
}
