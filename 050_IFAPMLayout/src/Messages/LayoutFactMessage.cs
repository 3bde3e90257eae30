using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// One entry on the fact stream (v10-DR-S30 (2a) lines 454-457): a fact, or a snapshot
    /// that starts a new segment. Streams are append-only and never compacted: a store
    /// keeps every entry, and a consumer that has fallen behind the retention horizon
    /// re-joins at the newest snapshot and replays forward from its <c>NextOffset</c>.
    /// </summary>
    public sealed class LayoutFactMessage
    {
        /// <summary>
        /// Version 2 is the shape this build writes; a record reader refuses any other version
        /// rather than reading it through its own shape.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// The stream's pod (v10-DR-S30 (2a) line 454: the exchange carries the hub guid,
        /// the routing key carries the pod id). Carried in the body too, so an entry read
        /// off a store — which does not see its routing key — still names its pod.
        /// </summary>
        public string PodId { get; set; } = string.Empty;
        public Guid Hub { get; set; }
        public StreamEntryKind Entry { get; set; }
        public FactEntry? Fact { get; set; }
        public SnapshotEntry? Snapshot { get; set; }
        /// <summary>
        /// An operator's instruction to retire facts that will never resolve
        /// (v10-DR-S30 (3d)), named in the record's change_ref.
        /// </summary>
        public OperatorRetireEntry? OperatorRetire { get; set; }

        public static LayoutFactMessage ForFact(Guid hub, string podId, LayoutFact fact)
        {
            // Either argument check throws before any message exists, so a fact entry is never
            // published without a pod or a fact.
            return new LayoutFactMessage
            {
                Hub = hub,
                PodId = string.IsNullOrEmpty(podId) ? throw new ArgumentException("A pod id is required.", nameof(podId)) : podId,
                Entry = StreamEntryKind.Fact,
                Fact = FactEntry.From(fact ?? throw new ArgumentNullException(nameof(fact))),
            };
        }

        /// <summary>
        /// A snapshot of one hub's evidence pool at <paramref name="ledger"/>'s offset
        /// (v10-DR-S30 (2a) lines 466-468).
        /// The snapshot rides with its per-fact <c>first_offset</c>s, so a consumer that
        /// joins on it still knows where each fact sorts among the live ones — and, by
        /// the first-offset dedup, that the tail it is about to consume may hold a
        /// re-report of a fact the snapshot already has.
        /// </summary>
        public static LayoutFactMessage ForSnapshot(Guid hub, string podId, FactLedger ledger)
        {
            // Checked first because the initializer below reads the ledger's offset, facts and
            // sightings.
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            // Only topology facts go into a snapshot, each with the first offset the ledger placed
            // it at, so a joining consumer can sort it and dedup a re-report in the tail.
            return new LayoutFactMessage
            {
                Hub = hub,
                PodId = string.IsNullOrEmpty(podId) ? throw new ArgumentException("A pod id is required.", nameof(podId)) : podId,
                Entry = StreamEntryKind.Snapshot,
                Snapshot = new SnapshotEntry
                {
                    AsOfOffset = ledger.Offset,
                    Facts = ledger.All()
                        .Where(f => f.Fact.IsTopology)
                        .Select(f => new SnapshotFact
                        {
                            Fact = FactEntry.From(f.Fact),
                            FirstOffset = f.FirstOffset,
                            ReportedBy = ledger.ReportedBy(f.Fact.Key),
                        })
                        .ToList(),
                    LastSeen = ledger.LastSightings()
                        .Where(s => ledger.Contains(s.Subject))
                        .Select(s => new LastSeenEntry { Subject = s.Subject, Bucket = s.Bucket })
                        .ToList(),
                },
            };
        }

        /// <summary>
        /// A fact as it travels: the apm1 member 2 vocabulary, unchanged. No wall time,
        /// no host identity, no addresses, no payloads (the inputs digest, v10-DR-S30
        /// (2c) lines 503-508).
        ///
        /// v10-DR-S30 (2d): the reader applies nothing to the facts it ingests (C-3,
        /// founder 2026-10-08). A fact's own time stamp is part of its identity — the
        /// inputs digest is over the values the service stamped, as they travelled,
        /// never what a reader did to them (v10-DR-S30 (2c)).
        /// </summary>
        public sealed class FactEntry
        {
            public Guid Grid { get; set; }
            public FactKind Kind { get; set; }
            public List<string> Fields { get; set; } = new List<string>();
            public long FirstReceivedTick { get; set; }

            /// <summary>
            /// Fields are copied into a new list, so later changes to the message's list do not
            /// reach the fact it came from.
            /// </summary>
            public static FactEntry From(LayoutFact fact) => new FactEntry
            {
                Grid = fact.Grid,
                Kind = fact.Kind,
                Fields = fact.Fields.ToList(),
                FirstReceivedTick = fact.FirstReceivedTick,
            };

            /// <summary>
            /// Without a tick bound nothing is checked; the bound is used only by the obsolete
            /// clock-bounded adoption.
            /// </summary>
            public LayoutFact ToFact(long? notAfterTick = null)
            {
                // A null field list rebuilds as a fact with no fields rather than throwing.
                var fact = LayoutFact.Create(Grid, Kind, FirstReceivedTick, (Fields ?? new List<string>()).ToArray());
                if (notAfterTick.HasValue)
                {
                    // A fact whose tick is after the reader's clock arrived through the
                    // future: the same refusal apm1 gave it when its own intake read the
                    // clock this check stands in for (v10-DR-S30 (2d)).
                    if (fact.FirstReceivedTick > notAfterTick.Value)
                        throw new ArgumentException("A fact's tick is after the reader's clock.", nameof(notAfterTick));
                    // The same refusal, once per bucket (v10-DR-S30 (2d) S-13): a membership
                    // fact whose bucket is after the bucket of the reader's clock is refused.
                    if (fact.Bucket > FactLedger.BucketOf(notAfterTick.Value))
                        throw new ArgumentException("A membership fact's bucket is after the reader's clock.", nameof(notAfterTick));
                }
                return fact;
            }
        }

        public sealed class SnapshotEntry
        {
            /// <summary>
            /// The offset the segment's facts are all before, and its new tail's end
            /// (v10-DR-S30 (2i) consumer: the tail is read FROM here, never from zero).
            /// </summary>
            public long AsOfOffset { get; set; }
            /// <summary>
            /// The snapshot a service publishes: its ledger's topology facts, each with
            /// the offset the service placed it at and who reported it. It is not a
            /// record, so it is not signed; a consumer checks it against the hub
            /// fact-set digest before adopting it.
            /// </summary>
            public List<SnapshotFact> Facts { get; set; } = new List<SnapshotFact>();
            /// <summary>
            /// Each subject's per-hour sighting bucket (v10-DR-S30 (3b)): held across
            /// snapshot boundaries, so a dormant subject is retired however far past the
            /// window the consumer has caught up — a window alone would resurrect the
            /// month-old subject the first time the tail hands the reducer a current stamp.
            /// Only subjects the ledger still holds are sent.
            /// </summary>
            public List<LastSeenEntry> LastSeen { get; set; } = new List<LastSeenEntry>();

            /// <summary>
            /// What this content must travel tagged with — the hub fact-set digest
            /// (v10-DR-S30 (2g) S-6) — over this snapshot's members at its own
            /// <see cref="AsOfOffset"/>. The envelope carries it; a consumer refuses
            /// content that does not match it before adopting, the record's tag's
            /// remedy (v10-DR-S30 (S-1)).
            /// </summary>
            public byte[] HubDigest(LayoutEnvironment environment, Guid hub)
            {
                // Digest is over the facts as sent, with no clock applied, at this snapshot's own
                // offset, so it matches the tag only if every member and the as-of agree.
                return LayoutDigests.HubFactSetDigest(environment, hub, AsOfOffset,
                    OffsetFacts(null).Select(f => f.Fact));
            }

            /// <summary>
            /// Adopts the snapshot at the end of the entry read at
            /// <paramref name="entryOffset"/>: owed tag first (the refusal order a
            /// record gets), then reconstruction. A snapshot that covers its own entry is
            /// faulted — its as-of would skip the entry's apply, and any stamp later than
            /// the snapshot's own with it (v10-DR-S30 (2c)). Applies no clock
            /// (v10-DR-S30 (2d)).
            /// </summary>
            public FactLedger Adopt(
                LayoutEnvironment environment,
                Guid hub,
                byte[] expectedHubDigest,
                long entryOffset)
            {
                // An as-of equal to or past the entry's own offset would skip applying that entry;
                // such a snapshot is refused before any digest work.
                if (AsOfOffset >= entryOffset)
                {
                    throw new ArgumentException(
                        "A snapshot's asOfOffset is before its own entry's offset (v10-DR-S30 (2c)).",
                        nameof(entryOffset));
                }
                return AdoptCore(environment, hub, expectedHubDigest, null);
            }

            /// <summary>The former clock-bounded adoption; a reader applies no clock to
            /// what it ingests (v10-DR-S30 (2d), founder 2026-10-08).</summary>
            [Obsolete("Readers apply no clock to facts (C-3, founder 2026-10-08): use Adopt(environment, hub, expectedHubDigest, entryOffset).")]
            public FactLedger ToLedger(
                LayoutEnvironment environment,
                Guid hub,
                byte[] expectedHubDigest,
                long notAfterTick,
                long entryOffset)
            {
                // Same self-cover refusal as Adopt, then the old clock-bounded rebuild.
                if (AsOfOffset >= entryOffset)
                {
                    throw new ArgumentException(
                        "A snapshot's asOfOffset is before its own entry's offset (v10-DR-S30 (2c)).",
                        nameof(entryOffset));
                }
                return AdoptCore(environment, hub, expectedHubDigest, notAfterTick);
            }

            [Obsolete("Use Adopt(environment, hub, expectedHubDigest, entryOffset): it refuses a snapshot that covers itself (v10-DR-S30 (2c)) and applies no clock (C-3).")]
            public FactLedger ToLedger(
                LayoutEnvironment environment,
                Guid hub,
                byte[] expectedHubDigest,
                long notAfterTick)
            {
                // This overload has no entry offset, so it cannot refuse a snapshot that covers
                // its own entry.
                return AdoptCore(environment, hub, expectedHubDigest, notAfterTick);
            }

            private FactLedger AdoptCore(
                LayoutEnvironment environment,
                Guid hub,
                byte[] expectedHubDigest,
                long? notAfterTick)
            {
                // A missing expected digest is refused rather than treated as a match.
                if (expectedHubDigest == null) throw new ArgumentNullException(nameof(expectedHubDigest));
                // Facts are rebuilt once and the same list is both digested and adopted, so what
                // is checked is exactly what is loaded.
                var offsetFacts = OffsetFacts(notAfterTick);

                // Owed tag first: a hub's facts bind the layout inputs digest whether or
                // not a record was ever folded from them (S-6 (a)).
                var actual = LayoutDigests.HubFactSetDigest(environment, hub, AsOfOffset, offsetFacts.Select(f => f.Fact));
                // Digest mismatch refuses before a ledger is built, so no partly adopted state
                // exists.
                if (!actual.SequenceEqual(expectedHubDigest))
                {
                    throw new ArgumentException(
                        "The snapshot's hub digest is not the expected one; do not adopt it.",
                        nameof(expectedHubDigest));
                }
                var ledger = new FactLedger();
                ledger.AcceptSnapshotCore(
                    AsOfOffset,
                    offsetFacts,
                    (LastSeen ?? throw new ArgumentException("A snapshot's last-seen list is required.", nameof(LastSeen))).Select(l =>
                        l != null ? (l.Subject, l.Bucket) : throw new ArgumentException("A last-seen entry is required.", nameof(LastSeen))),
                    notAfterTick ?? long.MaxValue);
                return ledger;
            }

            private List<(OffsetFact Fact, string? ReportedBy)> OffsetFacts(long? notAfterTick)
            {
                // A null fact list or a null fact in it refuses the whole snapshot; an empty list
                // gives an empty ledger.
                return (Facts ?? throw new ArgumentException("A snapshot's fact list is required.", nameof(Facts))).Select(f =>
                {
                    if (f?.Fact == null) throw new ArgumentException("A snapshot fact is required.", nameof(Facts));
                    return (new OffsetFact(f.Fact.ToFact(notAfterTick), f.FirstOffset), f.ReportedBy);
                }).ToList();
            }
        }

        /// <summary>
        /// One fact in a snapshot, with where it sorts among the live ones and who
        /// reported it (v13 #4 / v10-DR-S30 (2a) S-12, (2e) D-SB-4). The fact rides in the
        /// shape <see cref="FactEntry.ToFact"/> reads.
        /// </summary>
        public sealed class SnapshotFact
        {
            public FactEntry Fact { get; set; } = new FactEntry();
            public long FirstOffset { get; set; }
            public string? ReportedBy { get; set; }
        }

        /// <summary>
        /// One subject's per-hour sighting bucket (v10-DR-S30 (3b)): held across
        /// snapshot boundaries so a dormant subject does not resurrect.
        /// </summary>
        public sealed class LastSeenEntry
        {
            public string Subject { get; set; } = string.Empty;
            public long Bucket { get; set; }
        }

        /// <summary>
        /// An operator's instruction to retire NOT_NOW facts for
        /// <see cref="Subjects"/>, whose telemetry can no longer move them
        /// (v10-DR-S30 (3d)), named in the record's change_ref.
        /// </summary>
        public sealed class OperatorRetireEntry
        {
            public Guid Grid { get; set; }
            public List<string> Subjects { get; set; } = new List<string>();
            public string ChangeRef { get; set; } = string.Empty;
            public string ApprovedBy { get; set; } = string.Empty;
        }
    }
}
