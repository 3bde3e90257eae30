using System.Diagnostics.Metrics;
using IF.Unity.Engine.Scripts;

namespace Scenes.Grid.Scripts.Statistics
{
	/// <summary>
	/// Holds the meter for phantom counts; each property access creates its instrument on the
	/// meter, so callers should keep the returned instrument.
	/// </summary>
	public class ServicePhantomMeterProvider : StrictMonoBehaviour
	{
		/// <summary>
		///     Provides a means to export phantom counts.
		/// </summary>
		public UpDownCounter<int> Phantom => _meter.CreateUpDownCounter<int>("Phantom");
		public Counter<int> PhantomPromoted => _meter.CreateCounter<int>("PhantomPromoted");
		public Counter<int> PhantomDemoted => _meter.CreateCounter<int>("PhantomDemoted");

		/// <summary>
		///     Lets us export phantom counts utilizing the OpenTelemetry spec.
		/// </summary>
		private readonly Meter _meter = new("ServicePhantomMeterProvider", "1.0");
	}
}
