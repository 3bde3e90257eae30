namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public interface ILayoutClock { long UtcNowMs { get; } }

    public interface IMonotonicClock { long NowMs { get; } }

    public interface ILayoutJitter { double NextUnit(); }

    public interface ILayoutQueueBinder
    {
        System.Threading.Tasks.Task BindAsync(string routingKey, System.Threading.CancellationToken cancellationToken);
    }

    public interface IReplyKeyProvider
    {
        System.Threading.Tasks.Task<string> AcquireAsync(System.Threading.CancellationToken cancellationToken);
    }

    public interface ILayoutSettingSource
    {
        System.Threading.Tasks.Task<LayoutSetting> ReadAsync(System.Guid grid, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>The grid's layout setting; Unset until a setting has been read.</summary>
    public enum LayoutFlag { Unset, On, Off }

    /// <summary>Who owns the grid's layout. The scene names server ownership ServerLatest.</summary>
    public enum LayoutGridMode { Unknown, ClientOwned, ServerOwned, ServerLatest = ServerOwned, UpdateRequired }

    /// <summary>A subject's state as the server judged it; the server's names (054 PlatformState) share values.</summary>
    public enum LayoutPlatformState
    {
        Healthy, Observed = Healthy, HealthyDormant = Healthy,
        Dependency, Phantom, Indeterminate,
    }

    /// <summary>
    /// Why the server calls a subject a phantom. The plaque tags and the words name the reasons
    /// differently, as 054 PhantomReason does; names of one reason share its value.
    /// </summary>
    public enum LayoutPhantomReason
    {
        NeverConsumed = 0, NoConsumer = NeverConsumed,
        NeverAnswered = 1, NoServer = NeverAnswered,
        StoppedConsuming = 2, NotConsuming = StoppedConsuming, NotConsumingSend = StoppedConsuming,
        StoppedAnswering = 3, NotAnswering = StoppedAnswering, NotAnsweringCall = StoppedAnswering,
        ExposedNeverConsumed = 4, Unread = ExposedNeverConsumed, UnreadWhileWatched = ExposedNeverConsumed,
        SilentWatchedConsumer = ExposedNeverConsumed, ConsumerVanished = ExposedNeverConsumed,
        ExposedNeverAnswered = 5, Unanswered = ExposedNeverAnswered, UnansweredWhileWatched = ExposedNeverAnswered,
        SilentWatchedService = ExposedNeverAnswered, ResponsesStopped = ExposedNeverAnswered,
        ExpectedCallerSilent = 6,
    }

    /// <summary>Why the server cannot judge a subject; the server's names (054 IndeterminateReason) share values.</summary>
    public enum LayoutIndeterminateReason
    {
        TooYoung, InsufficientHistory = TooYoung,
        SamplingUnknown,
        NoiseSuppressed, FalseAlarmBudgetExceeded = NoiseSuppressed,
        PressureDropped, TelemetryVolumeDropped = PressureDropped,
        TailSampled,
        FeedRecovering, WatermarkStale = FeedRecovering,
        NodeLag, SubjectWatermarkStale = NodeLag,
        EvidenceCapped,
    }

    public enum LayoutStateVerdict { Accepted, Malformed, WrongGrid, OverLimit, NotNewer, TooFarAhead }

    public enum LayoutReceiveOutcome
    {
        Accepted, Malformed, IgnoredByFlag, WrongGrid, Doubt, Stale, Duplicate, NotForThisHolder,
        OverLaunchBound, BeyondDisplayBound, DigestFailure, Unsolicited, Current, NoActivity,
    }

    public enum LayoutRecordSource { Push, Reply }

    public enum LayoutInboundKind { Unknown, Reply, Record, State }

    public enum LayoutBodyCheck { Ok, IdTooLong, PositionOutOfBounds, TooManyNodes, TooLarge }

    public enum LayoutOpenOutcome { Opened, Failed }

    /// <summary>The layout queue as the server-owned grid sees it.</summary>
    public enum LayoutQueueState { Open, Idle, Faulted, DeterministicFailure }
}
