using System.Diagnostics.Metrics;
using IF.Unity.Engine.Scripts;

namespace Scenes.Grid.Scripts.Statistics
{
	/// <summary>
	/// Holds the meter whose counters TraceStageStreamControl listens to; instrument names double
	/// as chart category names.
	/// </summary>
	public class TraceStageMeterProvider : StrictMonoBehaviour
	{
		/// <summary>
		///     Provides a means to export the tracing process stages.
		/// </summary>
		public Counter<int> Published => _meter.CreateCounter<int>("Published");
		public Counter<int> Received => _meter.CreateCounter<int>("Received");
		public Counter<int> Processed => _meter.CreateCounter<int>("Processed");
		public Counter<int> Failed => _meter.CreateCounter<int>("Failed");
		/// <summary>
		/// Lost is an up-down counter so it can also be decremented.
		/// </summary>
		public UpDownCounter<int> Lost => _meter.CreateUpDownCounter<int>("Lost");

		/// <summary>
		///     Lets us export trace stages utilizing the OpenTelemetry spec.
		/// </summary>
		private readonly Meter _meter = new("TraceStageMeterProvider", "1.0");
	}
}
