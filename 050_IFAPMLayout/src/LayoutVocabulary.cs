namespace IF.APM.Layout
{
    public enum FactKind { Service, Dependency, Edge, Alias, Seen, Retire, Revive }

    /// <summary>The environment a layout is kept for; Production is Prod.</summary>
    public enum LayoutEnvironment { Dev, Test, Prod, Production = Prod }

    /// <summary>
    /// What a holder does with a record. The client names the verdicts its own way: Applied is
    /// Accept, Older is Stale, SameLimit is Duplicate.
    /// </summary>
    public enum RecordVerdict
    {
        Accept, Applied = Accept,
        Duplicate, SameLimit = Duplicate,
        Doubt,
        Stale, Older = Stale,
        NotForThisHolder,
    }
}

namespace IF.APM.Layout.Messages
{
    public enum StreamEntryKind { Fact, Snapshot }

    /// <summary>How a reply answers; the client reads NotModified as Current.</summary>
    public enum LayoutReplyOutcome { NoActivity, NotModified, Current = NotModified, Record }

    /// <summary>
    /// Why a client asks. A reconcile is the client's check of the record it holds, which is what
    /// a record request is, so the two share a value.
    /// </summary>
    public enum LayoutRequestPurpose { Initial, Recovery, Reconcile, RecordRequest = Reconcile, Doubt }
}
