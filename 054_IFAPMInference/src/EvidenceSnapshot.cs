/*
 * Holds one set of evidence (destinations, hosts, node activity, reached edges and landings) as
 * sorted arrays, and moves it between three forms: the object itself, a UTF-8 text with one record
 * per line, and a stream of calls into an IEvidenceWriter. The constructor is the only gate: it
 * refuses nulls and inconsistent timestamps, drops records with no evidence, sorts each list by
 * ordinal key and refuses duplicate keys. FromBytes parses lines through the private HostLines and
 * LandingLines builders, passes the result through that constructor, then re-encodes and demands a
 * byte-for-byte match, so only canonical text is accepted. ReplayInto feeds the held facts to a
 * writer, using optional writer interfaces only when the writer implements them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IF.APM.Inference
{
    /// <summary>
    /// One gatekeeper's evidence — the destination set, the host set beside it, node liveness,
    /// the observed neighbour ("reached") edges and the landings — as a text snapshot.
    /// </summary>
    public sealed class EvidenceSnapshot
    {
        /// <summary>
        /// ToBytes always writes this version 4 header. The three older headers are only accepted
        /// when reading, so a version 2 snapshot that is read and written again comes out under
        /// version 4.
        /// </summary>
        public const string Header = "if.apm.inference.evidence 4";
        public const string HeaderVersion3 = "if.apm.inference.evidence 3";
        public const string HeaderVersion2 = "if.apm.inference.evidence 2";
        public const string HeaderVersion1 = "if.apm.inference.evidence 1";

        /// <summary>
        /// Same as the full constructor with no landings, so Landings ends up empty.
        /// </summary>
        public EvidenceSnapshot(
            IEnumerable<DestinationEvidence> destinations,
            IEnumerable<HostEvidence> hosts,
            IEnumerable<NodeActivity> activity,
            IEnumerable<ReachedEdge> reached)
            : this(destinations, hosts, activity, reached, landings: null)
        {
        }

        /// <summary>
        /// Throws ArgumentException on any invalid input. FromBytes relies on that type to turn a
        /// construction failure into a FormatException.
        /// </summary>
        public EvidenceSnapshot(
            IEnumerable<DestinationEvidence> destinations,
            IEnumerable<HostEvidence> hosts,
            IEnumerable<NodeActivity> activity,
            IEnumerable<ReachedEdge> reached,
            IEnumerable<HostLanding> landings)
        {
            // Null landings are refused, landings whose IsEmpty is true are dropped, and the rest
            // are sorted by Host and must be unique. Landings are built first, so their errors
            // surface before those of the other lists.
            Landings = Unique(
                (landings ?? Enumerable.Empty<HostLanding>())
                    .Select(l => l ?? throw new ArgumentException("Landings cannot contain null.", nameof(landings)))
                    .Where(l => !l.IsEmpty),
                l => l.Host,
                nameof(landings));

            // Validate runs before the HasEvidence filter, so a record with no evidence is still
            // checked. Duplicates are checked after the filter: two records for key "q", one with
            // no publish and no consume, leave only the other, and no duplicate error is raised.
            Destinations = Unique((destinations ?? Enumerable.Empty<DestinationEvidence>()).Select(Validate).Where(HasEvidence),
                                  d => d.Key, nameof(destinations));
            // Hosts go through the same path: validate, drop hosts with no evidence, sort by Host,
            // refuse duplicates.
            Hosts = Unique((hosts ?? Enumerable.Empty<HostEvidence>()).Select(Validate).Where(HasEvidence), h => h.Host, nameof(hosts));

            // Activity has no evidence filter. Every entry already carries a required timestamp,
            // so only nulls and duplicate node ids are refused.
            Activity = Unique(
                (activity ?? Enumerable.Empty<NodeActivity>())
                    .Select(a => a ?? throw new ArgumentException("Activity cannot contain null.", nameof(activity))),
                a => a.NodeId, nameof(activity));

            // Sorted under the ordinal order everything else in this format uses, so the encode
            // is a pure function of the set. Duplicates on the edge's two ends are refused.
            Reached = (reached ?? Enumerable.Empty<ReachedEdge>())
                .Select(r => r ?? throw new ArgumentException("Reached edges cannot contain null.", nameof(reached)))
                .OrderBy(r => r.CallerId, StringComparer.Ordinal)
                .ThenBy(r => r.CalleeId, StringComparer.Ordinal)
                .ToArray();
            // The check only compares neighbours, which works because the sort above puts equal
            // (caller, callee) pairs next to each other. With zero or one edge the loop never
            // runs.
            for (int i = 1; i < Reached.Count; i++)
            {
                if (string.Equals(Reached[i].CallerId, Reached[i - 1].CallerId, StringComparison.Ordinal) &&
                    string.Equals(Reached[i].CalleeId, Reached[i - 1].CalleeId, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "The edge " + Reached[i].CallerId + " -> " + Reached[i].CalleeId + " appears twice.",
                        nameof(reached));
                }
            }
        }

        /// <summary>Sorted under the ordinal order everything in this format uses, so the
        /// encode is a pure function of the set.</summary>
        public IReadOnlyList<DestinationEvidence> Destinations { get; }

        /// <summary>Sorted under the ordinal order everything in this format uses.</summary>
        public IReadOnlyList<HostEvidence> Hosts { get; }

        /// <summary>Sorted under the ordinal order everything in this format uses.</summary>
        public IReadOnlyList<NodeActivity> Activity { get; }

        /// <summary>Sorted under the ordinal order everything in this format uses, on both ends.</summary>
        public IReadOnlyList<ReachedEdge> Reached { get; }

        /// <summary>Sorted under the ordinal order everything in this format uses.</summary>
        public IReadOnlyList<HostLanding> Landings { get; }

        /// <summary>
        /// Writes every held fact into a writer. Timestamps against unset fields are skipped
        /// rather than failing on their non-null preconditions.
        /// </summary>
        public void ReplayInto(IEvidenceWriter writer)
        {
            // Checked before any call, so a null writer fails without anything being written.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // Optional capabilities. The `as` casts yield null when the writer lacks the
            // interface, and those facts are then skipped for that writer.
            var declared = writer as IDeclaredPeerWriter;
            var byAddress = writer as IAddressWriter;
            foreach (var d in Destinations)
            {
                // Both ends of the publish range go out as separate Published calls. Validate
                // keeps them set together and first at or before last; when they are equal, the
                // same instant is written twice.
                if (d.FirstPublished.HasValue)
                {
                    writer.Published(d.Key, d.FirstPublished.Value);
                }
                if (d.LastPublished.HasValue)
                {
                    writer.Published(d.Key, d.LastPublished.Value);
                }
                if (d.LastConsumed.HasValue)
                {
                    writer.Consumed(d.Key, d.LastConsumer, d.LastConsumed.Value);
                }
            }
            foreach (var h in Hosts)
            {
                if (h.FirstCalled.HasValue)
                {
                    // The unnamed call comes first, then one call per referrer, all stamped with
                    // LastCalled. Validate allows referrers only when LastCalled is set, so they
                    // are never lost by this branch.
                    writer.Called(h.Host, null, h.FirstCalled.Value);
                }
                if (h.LastCalled.HasValue)
                {
                    writer.Called(h.Host, null, h.LastCalled.Value);
                    foreach (var referrer in h.Referrers)
                    {
                        writer.Called(h.Host, referrer, h.LastCalled.Value);
                    }
                }
                if (h.LastAnswered.HasValue)
                {
                    writer.Answered(h.Host, h.LastAnswered.Value);
                }
                // Only hosts seen by address (NameOnly false) are reported to an address-capable
                // writer.
                if (!h.NameOnly && byAddress != null)
                {
                    byAddress.CalledAtAddress(h.Host);
                }
                if (declared != null)
                {
                    foreach (var peer in h.DeclaredPeers)
                    {
                        declared.DeclaredPeer(h.Host, peer);
                    }
                }
            }
            // Receipts are replayed in a separate pass, after all destinations and hosts have been
            // written.
            if (writer is IReceiptWriter delivery)
            {
                foreach (var d in Destinations.Where(d => d.FirstReceived.HasValue))
                {
                    delivery.PublishReceived(d.Key, d.FirstReceived.Value);
                }
            }
            if (writer is ICallReceiptWriter call)
            {
                foreach (var h in Hosts.Where(h => h.FirstReceived.HasValue))
                {
                    call.CallReceived(h.Host, h.FirstReceived.Value);
                }
            }
            // Activity and reached edges go through the base writer interface and are written for
            // every writer, in their sorted order.
            foreach (var a in Activity)
            {
                writer.Active(a.NodeId, a.LastActive);
            }
            foreach (var r in Reached)
            {
                writer.Reached(r.CallerId, r.CalleeId, r.LastReached);
            }
            // Landings need ILandingWriter. For each host, its linked answer and by-address times
            // are written when set, followed by one call per peer.
            if (writer is ILandingWriter landed)
            {
                foreach (var l in Landings)
                {
                    if (l.LastLinkedAnswer.HasValue)
                    {
                        landed.LandedByAnswer(l.Host, l.LastLinkedAnswer.Value);
                    }
                    if (l.LastByAddress.HasValue)
                    {
                        landed.CalledByAddress(l.Host, l.LastByAddress.Value);
                    }
                    foreach (var peer in l.Peers)
                    {
                        landed.CalledWithPeer(l.Host, peer.ServiceId, peer.LastCalled);
                    }
                }
            }
        }

        /// <summary>Encoded under the current header, version 4.</summary>
        public byte[] ToBytes()
        {
            // Encodes under the current header. FromBytes passes the header it read instead, so an
            // older snapshot is re-encoded under its own version.
            return Encode(Header);
        }

        /// <summary>
        /// Writes the header line, then all D groups, all H groups, all A lines, all R lines and
        /// all L groups, each in its sorted order. The reader accepts these record types
        /// interleaved, but the canonical check in FromBytes compares bytes against this fixed
        /// layout.
        /// </summary>
        private byte[] Encode(string header)
        {
            var sb = new StringBuilder();
            sb.Append(header).Append('\n');
            foreach (var d in Destinations)
            {
                // Six columns, the tag plus five, matching the Fields(fields, 6) check in the
                // reader.
                TextRecords.Line(sb, "D",
                    TextRecords.Escape(d.Key),
                    TextRecords.Instant(d.FirstPublished),
                    TextRecords.Instant(d.LastPublished),
                    TextRecords.Instant(d.LastConsumed),
                    TextRecords.Optional(d.LastConsumer));
                // DW is written straight after its D line because the reader only accepts a DW
                // that refines the destination just before it.
                if (d.FirstReceived.HasValue)
                {
                    TextRecords.Line(sb, "DW", TextRecords.Escape(d.Key), TextRecords.Instant(d.FirstReceived.Value));
                }
            }
            foreach (var h in Hosts)
            {
                TextRecords.Line(sb, "H",
                    TextRecords.Escape(h.Host),
                    TextRecords.Instant(h.FirstCalled),
                    TextRecords.Instant(h.LastCalled),
                    TextRecords.Instant(h.LastAnswered));
                // The overlap is its own line, not a column on H: a record's column
                // count is checked before anything else it means.
                if (h.NameOnly)
                {
                    // Within one host the lines go H, HN, HW, then the HR lines, then the HP
                    // lines. The reader tolerates other orders after H, but re-encoding rejects
                    // them.
                    TextRecords.Line(sb, "HN", TextRecords.Escape(h.Host));
                }
                if (h.FirstReceived.HasValue)
                {
                    TextRecords.Line(sb, "HW", TextRecords.Escape(h.Host), TextRecords.Instant(h.FirstReceived.Value));
                }
                foreach (var referrer in h.Referrers)
                {
                    TextRecords.Line(sb, "HR", TextRecords.Escape(h.Host), TextRecords.Escape(referrer));
                }
                foreach (var peer in h.DeclaredPeers)
                {
                    TextRecords.Line(sb, "HP", TextRecords.Escape(h.Host), TextRecords.Escape(peer));
                }
            }
            foreach (var a in Activity)
            {
                TextRecords.Line(sb, "A", TextRecords.Escape(a.NodeId), TextRecords.Instant(a.LastActive));
            }
            foreach (var r in Reached)
            {
                TextRecords.Line(sb, "R",
                    TextRecords.Escape(r.CallerId),
                    TextRecords.Escape(r.CalleeId),
                    TextRecords.Instant(r.LastReached));
            }
            foreach (var l in Landings)
            {
                // Each L line is followed by its LP lines. The reader ties an LP to the open L by
                // host name.
                TextRecords.Line(sb, "L", TextRecords.Escape(l.Host),
                    TextRecords.Instant(l.LastLinkedAnswer), TextRecords.Instant(l.LastByAddress));
                foreach (var peer in l.Peers)
                {
                    TextRecords.Line(sb, "LP", TextRecords.Escape(l.Host), TextRecords.Escape(peer.ServiceId),
                        TextRecords.Instant(peer.LastCalled));
                }
            }
            // Encoding.UTF8.GetBytes writes no byte-order mark, so the output is exactly the
            // text's UTF-8 bytes, which the reader compares against.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
        public static EvidenceSnapshot FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            string text;
            try
            {
                // throwOnInvalidBytes makes invalid sequences throw a DecoderFallbackException.
                // That type derives from ArgumentException, so the catch below turns it into a
                // FormatException.
                text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (ArgumentException e)
            {
                throw new FormatException("The evidence snapshot is not valid UTF-8.", e);
            }

            // Text ending in '\n' splits into a last element that is empty. An empty snapshot,
            // "header\n", gives exactly two elements and passes. Text using "\r\n" leaves a
            // trailing '\r' on the header, which then matches no header.
            var lines = text.Split('\n');
            if (lines.Length < 2 ||
                (lines[0] != Header && lines[0] != HeaderVersion3 && lines[0] != HeaderVersion2 && lines[0] != HeaderVersion1) ||
                lines[lines.Length - 1].Length != 0)
            {
                throw new FormatException("An evidence snapshot starts with 'if.apm.inference.evidence 4' (or 'if.apm.inference.evidence 3', 'if.apm.inference.evidence 2', 'if.apm.inference.evidence 1') and ends with a newline.");
            }

            // Only version four has receipt lines, only versions three and four have HN, and
            // version one has no landing lines — a line in a version whose writer could not
            // have produced it is malformed, not old.
            bool one = lines[0] == HeaderVersion1;
            // Only version 4 accepts the DW and HW receipt lines, versions 3 and 4 accept HN, and
            // every version except 1 accepts L and LP. The `when` guards below send a line outside
            // its version to the default branch as an unknown record type.
            bool receipts = lines[0] == Header;
            bool overlap = receipts || lines[0] == HeaderVersion3;
            var destinations = new List<DestinationEvidence>();
            var hosts = new List<HostEvidence>();
            var activity = new List<NodeActivity>();
            var reached = new List<ReachedEdge>();
            // The host currently being read. It stays open until the next H line or the end of
            // input, so that HN, HW, HR and HP lines can be attached to it.
            HostLines host = null;
            var landings = new List<HostLanding>();
            LandingLines landing = null;
            // Skips the header and the empty string after the last newline. An empty line in
            // between has tag "" and is reported as unknown.
            for (int i = 1; i < lines.Length - 1; i++)
            {
                var fields = lines[i].Split('\t');
                // Only ArgumentException, including its null and out-of-range subtypes, is
                // rewrapped with the line number. FormatException does not derive from it, so the
                // parser's own errors pass through unchanged.
                try
                {
                    switch (fields[0])
                    {
                        case "D":
                            TextRecords.Fields(fields, 6);
                            destinations.Add(new DestinationEvidence(
                                TextRecords.Unescape(fields[1]),
                                TextRecords.ReadInstant(fields[2]),
                                TextRecords.ReadInstant(fields[3]),
                                TextRecords.ReadInstant(fields[4]),
                                TextRecords.ReadOptional(fields[5]),
                                null));
                            break;
                        // DestinationEvidence has no setter, so the previous destination is
                        // rebuilt with FirstReceived set. Because an existing FirstReceived is
                        // refused, a second DW for the same destination fails.
                        case "DW" when receipts:
                        {
                            // A refinement, so it must name the destination before it —
                            // and once.
                            TextRecords.Fields(fields, 3);
                            var last = destinations.Count == 0 ? null : destinations[destinations.Count - 1];
                            if (last == null || last.Key != TextRecords.Unescape(fields[1]) ||
                                last.FirstReceived.HasValue)
                            {
                                throw new FormatException($"Line {i + 1} names a destination that is not the one before it.");
                            }
                            destinations[destinations.Count - 1] = new DestinationEvidence(
                                last.Key, last.FirstPublished, last.LastPublished, last.LastConsumed,
                                last.LastConsumer, TextRecords.ReadRequiredInstant(fields[2]));
                            break;
                        }
                        case "HW" when receipts:
                        {
                            TextRecords.Fields(fields, 3);
                            // The same rule holds for hosts: an HW must name the open host and
                            // must be its first receipt line.
                            if (host == null || host.Name != TextRecords.Unescape(fields[1]) ||
                                host.FirstReceived.HasValue)
                            {
                                throw new FormatException($"Line {i + 1} names a host that is not the one before it.");
                            }
                            host.FirstReceived = TextRecords.ReadRequiredInstant(fields[2]);
                            break;
                        }
                        case "H":
                            // A new H line closes the previous host, building it before the new
                            // one replaces it.
                            TextRecords.Fields(fields, 5);
                            if (host != null)
                            {
                                hosts.Add(host.Build());
                            }
                            host = new HostLines(TextRecords.Unescape(fields[1]),
                                TextRecords.ReadInstant(fields[2]),
                                TextRecords.ReadInstant(fields[3]),
                                TextRecords.ReadInstant(fields[4]));
                            break;
                        case "HN" when overlap:
                        {
                            TextRecords.Fields(fields, 2);
                            // HN has no repeat check here. A repeated HN still fails the canonical
                            // comparison, because encoding writes at most one HN per host.
                            if (host == null || host.Name != TextRecords.Unescape(fields[1]))
                            {
                                throw new FormatException($"Line {i + 1} names a host that is not the one before it.");
                            }
                            host.NameOnly = true;
                            break;
                        }
                        case "HR":
                        case "HP":
                            TextRecords.Fields(fields, 3);
                            if (host == null || host.Name != TextRecords.Unescape(fields[1]))
                            {
                                throw new FormatException($"Line {i + 1} names a host that is not the one before it.");
                            }
                            (fields[0] == "HR" ? host.Referrers : host.Peers)
                                .Add(TextRecords.Unescape(fields[2]));
                            break;
                        case "A":
                            TextRecords.Fields(fields, 3);
                            // The constructors of NodeActivity and ReachedEdge refuse blank ids
                            // with ArgumentException, which the catch below turns into a
                            // line-numbered FormatException.
                            activity.Add(new NodeActivity(TextRecords.Unescape(fields[1]), TextRecords.ReadRequiredInstant(fields[2])));
                            break;
                        case "R":
                            TextRecords.Fields(fields, 4);
                            reached.Add(new ReachedEdge(TextRecords.Unescape(fields[1]), TextRecords.Unescape(fields[2]), TextRecords.ReadRequiredInstant(fields[3])));
                            break;
                        // The two labels share one body under the same version guard, and the tag
                        // picks the branch inside.
                        case "L" when !one:
                        case "LP" when !one:
                        {
                            if (fields[0] == "L")
                            {
                                TextRecords.Fields(fields, 4);
                                // As with hosts, a new L line closes and builds the previous
                                // landing.
                                if (landing != null)
                                {
                                    landings.Add(landing.Build());
                                }
                                landing = new LandingLines(TextRecords.Unescape(fields[1]), TextRecords.ReadInstant(fields[2]), TextRecords.ReadInstant(fields[3]));
                            }
                            else
                            {
                                TextRecords.Fields(fields, 4);
                                // An LP must name the open landing's host. An LP with no L before
                                // it also fails here.
                                if (landing == null || landing.Name != TextRecords.Unescape(fields[1]))
                                {
                                    throw new FormatException($"Line {i + 1} names a host that is not the one before it.");
                                }
                                landing.Peers.Add(new LandingPeer(TextRecords.Unescape(fields[2]), TextRecords.ReadRequiredInstant(fields[3])));
                            }
                            break;
                        }
                        default:
                            throw new FormatException($"Line {i + 1} has an unknown record type '{fields[0]}'.");
                    }
                }
                catch (ArgumentException e)
                {
                    throw new FormatException($"Line {i + 1} is not a valid record: {e.Message}", e);
                }
            }
            // The last open host and landing have no following line to close them, so they are
            // built here.
            if (host != null)
            {
                hosts.Add(host.Build());
            }
            if (landing != null)
            {
                landings.Add(landing.Build());
            }

            EvidenceSnapshot snapshot;
            try
            {
                // Sorting, deduplication, validation and evidence filtering all happen in the
                // constructor. A failure there reports the snapshot as a whole, not a single line.
                snapshot = new EvidenceSnapshot(destinations, hosts, activity, reached, landings);
            }
            catch (ArgumentException e)
            {
                throw new FormatException($"The evidence snapshot is not valid: {e.Message}", e);
            }
            // Re-encoded under the header read, not this reader's own, so an older
            // snapshot is compared against its own first line.
            if (!snapshot.Encode(lines[0]).SequenceEqual(bytes))
            {
                throw new FormatException("The evidence snapshot is not in canonical form (out of key order, or holding records with no evidence).");
            }
            return snapshot;
        }

        /// <summary>
        /// The parameter name is passed as a literal so that errors point at the constructor's
        /// destinations argument. Example: a first publish at 10:00 with a last publish at 09:00
        /// throws, and so does a first publish with no last one.
        /// </summary>
        private static DestinationEvidence Validate(DestinationEvidence d)
        {
            if (d == null) throw new ArgumentException("Destinations cannot contain null.", "destinations");
            if (d.FirstPublished.HasValue != d.LastPublished.HasValue ||
                (d.FirstPublished.HasValue && d.LastPublished.HasValue && d.FirstPublished.Value > d.LastPublished.Value))
            {
                throw new ArgumentException($"Destination {d.Key}: the first publish must be at or before the last, and both set or both unset.", "destinations");
            }
            if (d.LastConsumer != null && !d.LastConsumed.HasValue)
            {
                throw new ArgumentException($"Destination {d.Key}: a named consumer needs a read.", "destinations");
            }
            return d;
        }

        /// <summary>
        /// Same shape as the destination check. Referrers and NameOnly both need LastCalled, since
        /// ReplayInto stamps the referrers with it and an HN line needs a call to describe.
        /// </summary>
        private static HostEvidence Validate(HostEvidence h)
        {
            if (h == null) throw new ArgumentException("Hosts cannot contain null.", "hosts");
            if (h.FirstCalled.HasValue != h.LastCalled.HasValue ||
                (h.FirstCalled.HasValue && h.LastCalled.HasValue && h.FirstCalled.Value > h.LastCalled.Value))
            {
                throw new ArgumentException($"Host {h.Host}: the first call must be at or before the last, and both set or both unset.", "hosts");
            }
            if (h.Referrers.Count > 0 && !h.LastCalled.HasValue)
            {
                throw new ArgumentException($"Host {h.Host}: named callers need a call.", "hosts");
            }
            if (h.NameOnly && !h.LastCalled.HasValue)
            {
                throw new ArgumentException($"Host {h.Host}: name-only needs a call.", "hosts");
            }
            return h;
        }

        /// <summary>
        /// LastPublished alone is enough to test because Validate keeps the two publish times set
        /// together. A destination holding only FirstReceived does not count as evidence and is
        /// dropped.
        /// </summary>
        private static bool HasEvidence(DestinationEvidence d)
        {
            return d.LastPublished.HasValue || d.LastConsumed.HasValue;
        }

        /// <summary>
        /// A host with only declared peers is kept. LastCalled stands in for FirstCalled, as
        /// Validate pairs the two.
        /// </summary>
        private static bool HasEvidence(HostEvidence h)
        {
            return h.LastCalled.HasValue || h.LastAnswered.HasValue || h.DeclaredPeers.Count > 0;
        }

        /// <summary>
        /// Sorts by ordinal key, then compares neighbours. Example: keys "b", "a", "b" sort to "a",
        /// "b", "b", and the check throws at the third. Zero or one item skips the loop.
        /// </summary>
        private static T[] Unique<T>(IEnumerable<T> items, Func<T, string> key, string parameterName)
        {
            T[] values = items.OrderBy(key, StringComparer.Ordinal).ToArray();
            for (int i = 1; i < values.Length; i++)
            {
                if (string.Equals(key(values[i]), key(values[i - 1]), StringComparison.Ordinal))
                {
                    throw new ArgumentException($"The key {key(values[i])} appears twice.", parameterName);
                }
            }
            return values;
        }

        /// <summary>One host's landing lines, in hand as the snapshot's are read.</summary>
        private sealed class LandingLines
        {
            public LandingLines(string name, DateTimeOffset? linkedAnswer, DateTimeOffset? byAddress)
            {
                Name = name;
                LinkedAnswer = linkedAnswer;
                ByAddress = byAddress;
            }

            public string Name { get; }
            public DateTimeOffset? LinkedAnswer { get; }
            public DateTimeOffset? ByAddress { get; }
            public List<LandingPeer> Peers { get; } = new List<LandingPeer>();

            /// <summary>
            /// Called once per L line, when the next L line arrives or input ends.
            /// </summary>
            public HostLanding Build()
            {
                return new HostLanding(Name, LinkedAnswer, ByAddress, Peers);
            }
        }

        /// <summary>
        /// A mutable builder for one host's H line and the HN, HW, HR and HP lines after it,
        /// because HostEvidence only takes everything at once.
        /// </summary>
        private sealed class HostLines
        {
            public HostLines(string name, DateTimeOffset? firstCalled, DateTimeOffset? lastCalled, DateTimeOffset? lastAnswered)
            {
                Name = name;
                FirstCalled = firstCalled;
                LastCalled = lastCalled;
                LastAnswered = lastAnswered;
            }

            public string Name { get; }
            public DateTimeOffset? FirstCalled { get; }
            public DateTimeOffset? LastCalled { get; }
            public DateTimeOffset? LastAnswered { get; }
            public List<string> Referrers { get; } = new List<string>();
            public List<string> Peers { get; } = new List<string>();
            /// <summary>
            /// Settable because the HN line arrives after the H line that created this builder.
            /// </summary>
            public bool NameOnly { get; set; }

            /// <summary>There is no receipt until its HW line says otherwise.</summary>
            public DateTimeOffset? FirstReceived { get; set; }

            /// <summary>
            /// Called when the next H line arrives or input ends. Validation happens later, in the
            /// snapshot constructor.
            /// </summary>
            public HostEvidence Build()
            {
                return new HostEvidence(Name, FirstCalled, LastCalled, LastAnswered, Referrers, Peers, NameOnly, FirstReceived);
            }
        }
    }
}
