/*
 * Turns the five trace stage instruments of TraceStageMeterProvider into live chart lines.
 * OnEnable starts one MeterListener per instrument, and their callbacks keep a running total per
 * instrument name. Update appends those totals to the GraphChart at most once a second. OnDisable
 * disposes the listeners but keeps the totals, so after re-enabling the new listeners add to the
 * old values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using ChartAndGraph;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scripts.Statistics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Scenes.Grid.Scripts.Chart
{
	public class TraceStageStreamControl : StrictMonoBehaviour, IUpdateBehaviour
	{
		/// <summary>
		/// A point is plotted only when a chart category has exactly the instrument's name.
		/// </summary>
		public GraphChart Graph;

        private float                _lastTime;

        private readonly ConcurrentDictionary<string, int> _latestValues = new ConcurrentDictionary<string, int>();

        private TraceStageMeterProvider _stageMeter;

        private List<MeterListener> _listeners;

        /// <summary>
        ///     Listens to the trace stage counters and aggregates their measurements.
        /// </summary>
        protected override void OnEnable()
        {
	        base.OnEnable();
	        _stageMeter =  this.GetSingleInstanceComponent<TraceStageMeterProvider>();
	        _listeners  = new List<MeterListener>();
	        foreach (Instrument instrument in new Instrument[] { 
			        _stageMeter.Published,
			        _stageMeter.Received,
			        _stageMeter.Processed,
			        _stageMeter.Failed,
			        _stageMeter.Lost
		        })
	        {
		        var listener = new MeterListener();
		         listener.EnableMeasurementEvents(instrument);
		         listener.SetMeasurementEventCallback<int>((i, m, t, s) =>
		         {
			         // The first measurement for a name is stored as is and later ones are added
			         // to it, so the plotted value is a total since enabling, not a rate.
			         _latestValues.AddOrUpdate(i.Name, _ => m, (_, aggregate) => aggregate+m);
		         });
		         listener.Start();
		         _listeners.Add(listener);
	        }
        }

        public void Update()
        {
	        var Time = UnityEngine.Time.time;
	        // Throttles to one point per second: with _lastTime 10.0, a frame at 10.9 returns and
	        // a frame at 11.2 plots.
	        if (_lastTime + 1 >= Time)
		        return;

	        _lastTime = Time;

	        var now = DateTime.Now;
	        foreach (var key in _latestValues.Keys)
	        {
		        if (Graph.DataSource.HasCategory(key))
		        {
			        Graph.DataSource.AddPointToCategoryRealtime(key, now, _latestValues[key], 0d);
		        }
	        }
        }
        
        protected override void OnDisable()
        {
	        foreach (MeterListener listener in _listeners)
	        {
		        listener.Dispose();
	        }
	        _listeners.Clear();
	        base.OnDisable();
        }
	}
}
