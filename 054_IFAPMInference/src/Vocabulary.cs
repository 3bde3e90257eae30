using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>What the grid holds a subject to be.</summary>
    public enum PlatformState { Observed, Phantom, Indeterminate, Dependency, HealthyDormant }

    /// <summary>
    /// Why a subject is a phantom. The rules, the engine and the scene name the reasons in three
    /// vocabularies; the names of one reason share its value.
    /// </summary>
    public enum PhantomReason
    {
        NeverConsumed = 0, NoConsumer = NeverConsumed,
        NeverAnswered = 1, NoServer = NeverAnswered,
        StoppedConsuming = 2, NotConsuming = StoppedConsuming, NotConsumingSend = StoppedConsuming,
        StoppedAnswering = 3, NotAnswering = StoppedAnswering, NotAnsweringCall = StoppedAnswering,
        UnreadWhileWatched = 4, SilentWatchedConsumer = UnreadWhileWatched, ConsumerVanished = UnreadWhileWatched,
        UnansweredWhileWatched = 5, SilentWatchedService = UnansweredWhileWatched, ResponsesStopped = UnansweredWhileWatched,
        ExpectedCallerSilent = 6,
    }

    /// <summary>Why a would-be phantom cannot be judged. The grid-wide reasons are listed in this order.</summary>
    public enum IndeterminateReason
    {
        SamplingUnknown, FalseAlarmBudgetExceeded, TelemetryVolumeDropped, TailSampled,
        WatermarkStale, SubjectWatermarkStale, EvidenceCapped, InsufficientHistory,
    }

    /// <summary>Whether an absence was judged against a learned expectation.</summary>
    public enum AbsenceClass { Neither, Expectation }

    public enum SummaryState { NoFindingsReceived, CannotJudge, Phantoms, TooYoungToKnow, ConfirmedComplete }

    /// <summary>How completely the grid received what was sent.</summary>
    public enum ReceiveCompleteness { Unknown, Complete, Patchy, Unmeasured }

    /// <summary>How an unmeasured receive is read.</summary>
    public enum UnmeasuredCompleteness { TreatAsComplete, TreatAsPatchy }

    public enum BoundarySide { Inside, Outside, Unknown }

    /// <summary>How a learned schedule recurs: every period, or at a wall-clock time.</summary>
    public enum CadenceKind { Interval, WallClock }

    public enum ExpectationStatus { Learning, Active, Suspended, Retired, Unlearnable, Derived }

    public enum ExpectationOutcomeKind { Hit, Missed, Missing, NotDue, Shifted, Suppressed, Skipped }

    public enum LearningChange
    {
        PassSkipped, CalleeRekeyed, Relearned, Confirmed, JitterWidened, Activated, AutoReanchor, WindowFailed, Unlearnable, Learned,
    }

    /// <summary>
    /// Which hosts the grid's telemetry can speak for. A host is inside when a peer was declared for
    /// it (a declared peer grows the boundary) or it carries a grid service's name; a host known by a
    /// dotted name alone, never at an address, is an outside service; of any other host the grid was
    /// never told what it is.
    /// </summary>
    public sealed class TelemetryBoundary
    {
        public static TelemetryBoundary Default { get; } = new TelemetryBoundary();

        public BoundarySide Classify(string host, IReadOnlyList<string> declaredPeers, Func<string, bool> isGridService, bool hostname)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("A host is required.", nameof(host));
            if (declaredPeers != null && declaredPeers.Count > 0 || isGridService != null && isGridService(host))
                return BoundarySide.Inside;
            return !hostname && host.Contains('.') && !System.Net.IPAddress.TryParse(host, out _) ? BoundarySide.Outside : BoundarySide.Unknown;
        }
    }

    public interface IEvidenceWriter
    {
        void Active(string nodeId, DateTimeOffset at);
        void Reached(string callerId, string calleeId, DateTimeOffset at);
        void Published(string destination, DateTimeOffset at);
        void Consumed(string destination, string consumerId, DateTimeOffset at);
        void Called(string host, string callerId, DateTimeOffset at);
        void Answered(string host, DateTimeOffset at);
    }

    public interface IDeclaredPeerWriter { void DeclaredPeer(string host, string peerService); }

    public interface IAddressWriter { void CalledAtAddress(string host); }

    public interface ILandingWriter
    {
        void LandedByAnswer(string host, DateTimeOffset at);
        void CalledByAddress(string host, DateTimeOffset at);
        void CalledWithPeer(string host, string peerServiceId, DateTimeOffset at);
    }

    public interface IReceiptWriter { void PublishReceived(string destination, DateTimeOffset at); }

    public interface ICallReceiptWriter { void CallReceived(string host, DateTimeOffset at); }

    public interface IEvidenceExpiry { void Forget(DateTimeOffset before); }

    public interface IEvidenceHold { int HoldTo(DateTimeOffset latest); }

    /// <summary>Evidence as of one instant.</summary>
    public interface IEvidenceView
    {
        DateTimeOffset AsOf { get; }
        DateTimeOffset EvidenceHorizon { get; }
        IReadOnlyList<DestinationEvidence> Destinations { get; }
        IReadOnlyList<HostEvidence> Hosts { get; }
        GridSignals Signals { get; }
        bool TryGetLastActivity(string nodeId, out DateTimeOffset at);
        bool TryGetLastReached(string callerId, string calleeId, out DateTimeOffset at);
    }

    public interface ILandingView { bool TryGetLanding(string host, out HostLanding landing); }

    public interface IStateView
    {
        IReadOnlyList<string> Subjects { get; }
        bool TryGet(string subject, out CurrentState state);
    }

    public interface IStateStore
    {
        int Apply(IEnumerable<StateTransition> transitions);
        bool Remove(string subject);
    }

    public interface ICallAnswerLinks
    {
        CallAnswer ObserveCall(string traceId, CallHalf call);
        CallAnswer ObserveAnswer(string traceId, string parentSpanId, AnswerHalf answer);
    }
}
