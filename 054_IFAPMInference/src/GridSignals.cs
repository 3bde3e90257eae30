using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// The messaging-grid extension's reports alongside a window's observations: completeness and volume events.
    /// </summary>
    public sealed class GridSignals
    {
        /// <summary>
        /// The default: no grid report.
        /// </summary>
        public static readonly GridSignals None = new GridSignals(ReceiveCompleteness.Unknown, null, false, null, false);

        /// <summary>
        /// Creates the signals.
        /// </summary>
        /// <param name="completeness">The trend assessment.</param>
        /// <param name="volumeDrop">The volume-drop state.</param>
        /// <param name="falseAlarmBudgetExceeded">Whether genuine-recovery evidence was lost.</param>
        /// <param name="tailSampledSubjects">Subjects whose fanout was sampled along with its receivers.</param>
        /// <param name="watermarkStale">Whether the grid had observations the spool sweep had not yet indexed.</param>
        public GridSignals(ReceiveCompleteness completeness,
                           VolumeDropEvent volumeDrop,
                           bool falseAlarmBudgetExceeded,
                           IEnumerable<string> tailSampledSubjects,
                           bool watermarkStale = false)
            : this(completeness, volumeDrop, falseAlarmBudgetExceeded, tailSampledSubjects, watermarkStale, null)
        {
        }

        /// <summary>
        /// Creates the signals.
        /// </summary>
        /// <param name="completeness">The trend assessment.</param>
        /// <param name="volumeDrop">The volume-drop state.</param>
        /// <param name="falseAlarmBudgetExceeded">Whether genuine-recovery evidence was lost.</param>
        /// <param name="tailSampledSubjects">Subjects whose fanout was sampled along with its receivers.</param>
        /// <param name="watermarkStale">Whether the grid had observations the spool sweep had not yet indexed.</param>
        /// <param name="staleSubjects">The subjects the report found without a fresh heartbeat.</param>
        public GridSignals(ReceiveCompleteness completeness,
                           VolumeDropEvent volumeDrop,
                           bool falseAlarmBudgetExceeded,
                           IEnumerable<string> tailSampledSubjects,
                           bool watermarkStale,
                           IEnumerable<string> staleSubjects)
            : this(completeness, volumeDrop, falseAlarmBudgetExceeded, tailSampledSubjects, watermarkStale,
                   staleSubjects, false)
        {
        }

        /// <summary>
        /// Creates the signals.
        /// </summary>
        /// <param name="completeness">The trend assessment.</param>
        /// <param name="volumeDrop">The volume-drop state.</param>
        /// <param name="falseAlarmBudgetExceeded">Whether genuine-recovery evidence was lost.</param>
        /// <param name="tailSampledSubjects">Subjects whose fanout was sampled along with its receivers.</param>
        /// <param name="watermarkStale">Whether the grid had observations the spool sweep had not yet indexed.</param>
        /// <param name="staleSubjects">The subjects the report found without a fresh heartbeat.</param>
        /// <param name="evidenceCapped">Whether the window's retained observations reached the store's per-day
        /// bound.</param>
        public GridSignals(ReceiveCompleteness completeness,
                           VolumeDropEvent volumeDrop,
                           bool falseAlarmBudgetExceeded,
                           IEnumerable<string> tailSampledSubjects,
                           bool watermarkStale,
                           IEnumerable<string> staleSubjects,
                           bool evidenceCapped)
        {
            // The shorter constructors default to no stale subjects and no evidence cap, so every
            // overload ends here.
            Completeness = completeness;
            VolumeDrop = volumeDrop;
            FalseAlarmBudgetExceeded = falseAlarmBudgetExceeded;
            // The sets are copied with ordinal comparison; null becomes empty and duplicates
            // collapse.
            TailSampledSubjects = new HashSet<string>(tailSampledSubjects ?? Enumerable.Empty<string>(), System.StringComparer.Ordinal);
            WatermarkStale = watermarkStale;
            StaleSubjects = new HashSet<string>(staleSubjects ?? Enumerable.Empty<string>(), System.StringComparer.Ordinal);
            EvidenceCapped = evidenceCapped;
        }

        /// <summary>
        /// Whether the window's evidence was read under the store's per-day cap.
        /// </summary>
        public bool EvidenceCapped { get; }

        /// <summary>
        /// Returns the same instance when already capped; otherwise a copy differing only in the
        /// cap flag. The sets are passed back through the constructor and copied again.
        /// </summary>
        internal GridSignals WithEvidenceCapped() => EvidenceCapped
                                                         ? this
                                                         : new GridSignals(Completeness, VolumeDrop,
                                                                           FalseAlarmBudgetExceeded, TailSampledSubjects,
                                                                           WatermarkStale, StaleSubjects, true);

        /// <summary>
        /// The trend assessment.
        /// </summary>
        public ReceiveCompleteness Completeness { get; }

        /// <summary>
        /// The volume-drop state.
        /// </summary>
        public VolumeDropEvent VolumeDrop { get; }

        /// <summary>
        /// Whether a volume drop is in effect.
        /// </summary>
        public bool VolumeDropped => VolumeDrop != null;

        /// <summary>
        /// Whether the grid had observations the spool sweep had not yet indexed.
        /// </summary>
        public bool WatermarkStale { get; }

        /// <summary>
        /// The subjects the report found without a fresh heartbeat.
        /// </summary>
        public IReadOnlyCollection<string> StaleSubjects { get; }

        /// <summary>
        /// Whether the spool-level genuine-recovery evidence was lost.
        /// </summary>
        public bool FalseAlarmBudgetExceeded { get; }

        /// <summary>
        /// Subjects whose fanout was sampled along with its receivers.
        /// </summary>
        public IReadOnlyCollection<string> TailSampledSubjects { get; }
    }

    /// <summary>
    /// A drop in observed volume, with the silent edges attributed to it.
    /// </summary>
    public sealed class VolumeDropEvent
    {
        /// <summary>
        /// Creates a volume-drop event.
        /// </summary>
        /// <param name="id">The event's stable identifier.</param>
        /// <param name="startedAt">When it was raised.</param>
        /// <param name="edges">The silent edges attributed to it.</param>
        public VolumeDropEvent(string id, System.DateTimeOffset startedAt, IEnumerable<SilentEdge> edges)
        {
            // The id is required. StartedAt is not checked against the edges' SilentSince values.
            Id = string.IsNullOrWhiteSpace(id) ? throw new System.ArgumentException("An event id is required.", nameof(id)) : id;

            StartedAt = startedAt;

            // A null sequence and null elements are both refused. Edges are sorted by caller then
            // callee, ordinally; duplicate pairs are kept.
            Edges = (edges ?? throw new System.ArgumentNullException(nameof(edges)))
                    .Select(e => e ?? throw new System.ArgumentException("Edges cannot contain null.", nameof(edges)))
                    .OrderBy(e => e.CallerId, System.StringComparer.Ordinal)
                    .ThenBy(e => e.CalleeId, System.StringComparer.Ordinal)
                    .ToArray();
        }

        /// <summary>
        /// The event's stable identifier.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// When it was raised.
        /// </summary>
        public System.DateTimeOffset StartedAt { get; }

        /// <summary>
        /// The silent edges attributed to it.
        /// </summary>
        public IReadOnlyList<SilentEdge> Edges { get; }
    }

    /// <summary>
    /// An edge that had been tracked and is now silent.
    /// </summary>
    public sealed class SilentEdge
    {
        /// <summary>
        /// Creates a silent edge.
        /// </summary>
        /// <param name="callerId">The caller's identifier.</param>
        /// <param name="calleeId">The callee's identifier.</param>
        /// <param name="silentSince">When the edge first went silent.</param>
        public SilentEdge(string callerId, string calleeId, System.DateTimeOffset silentSince)
        {
            // Both ids are required; whitespace counts as missing.
            CallerId = string.IsNullOrWhiteSpace(callerId) ? throw new System.ArgumentException("A caller id is required.", nameof(callerId)) : callerId;
            CalleeId = string.IsNullOrWhiteSpace(calleeId) ? throw new System.ArgumentException("A callee id is required.", nameof(calleeId)) : calleeId;
            SilentSince = silentSince;
        }

        /// <summary>
        /// The caller's identifier.
        /// </summary>
        public string CallerId { get; }

        /// <summary>
        /// The callee's identifier.
        /// </summary>
        public string CalleeId { get; }

        /// <summary>
        /// When the edge first went silent.
        /// </summary>
        public System.DateTimeOffset SilentSince { get; }
    }
}
