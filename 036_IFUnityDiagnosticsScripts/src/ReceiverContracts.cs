using System;
using IF.APM.Client.Abstractions;
using OpenTelemetry.Proto.Collector.Trace.V1;
using RabbitMQ.Client;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>A telemetry source the replay tool can drive: the bus receiver, or the simulator.</summary>
    public interface IDiagnosticsReceiverControl
    {
        IConnection Connection { get; }
        IDiagnosticReceiver<ExportTraceServiceRequest> TraceReceiver { get; }
        bool IsApplyingReplay { get; }
        (DateTime From, DateTime To)? ReplayWindow { get; }
        void BeginReplay(DateTime from, DateTime to);
        void EndReplay();
    }

    /// <summary>Reads the callers recorded for a phantom.</summary>
    public interface IPhantomCallerSource
    {
        PhantomCallers Read(string phantomKey);
    }

    /// <summary>How a span counts against an open replay window.</summary>
    public enum ReplayArrival { Ignored, First, Subsequent }
}
