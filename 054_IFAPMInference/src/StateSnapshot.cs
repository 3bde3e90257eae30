/*
 * Holds an ordinal-sorted set of subject and state pairs, writes it as line-based UTF-8 text with
 * a trailer, and reads that text back under strict checks. Capture copies the pairs out of any
 * IStateView. The constructor rejects blank subjects, null states and repeats. ToBytes writes a
 * header, then one S record per subject followed by its SW witness records, then a T trailer with
 * the subject count and a SHA-256 hex digest of everything before it. FromBytes checks the frame
 * and the digest first, rebuilds each subject through a Pending accumulator, then writes the
 * result again and demands byte equality, so only the layout ToBytes produces is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IF.APM.Inference
{
    /// <summary>
    /// An immutable copy of the current state of each subject, and the way to write it down.
    /// </summary>
    /// <remarks>
    /// <see cref="InMemoryStateStore.Rehydrate"/> rebuilds a store holding the same state
    /// per subject as the one the snapshot was captured from.
    /// </remarks>
    public sealed class StateSnapshot : IStateView
    {
        /// <summary>The line written at the start of every snapshot.</summary>
        public const string Header = "if.apm.inference.state 1";

        /// <summary>
        /// The ordinal sort fixes the subject order for Subjects and for the order ToBytes writes
        /// records in, and the canonical check in FromBytes depends on that order.
        /// </summary>
        private readonly SortedDictionary<string, CurrentState> _states;

        /// <summary>
        /// Creates a snapshot.
        /// </summary>
        /// <param name="states">The subject and state pairs to record.</param>
        public StateSnapshot(IEnumerable<KeyValuePair<string, CurrentState>> states)
        {
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }

            _states = new SortedDictionary<string, CurrentState>(StringComparer.Ordinal);
            foreach (var pair in states)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                {
                    throw new ArgumentException("A subject is required.", nameof(states));
                }

                if (pair.Value == null)
                {
                    throw new ArgumentException("Subject " + pair.Key + " has no state.", nameof(states));
                }

                // A repeated subject is rejected rather than overwritten, which is how FromBytes
                // turns a subject written twice into a FormatException.
                if (_states.ContainsKey(pair.Key))
                {
                    throw new ArgumentException("The subject " + pair.Key + " appears twice.", nameof(states));
                }

                _states.Add(pair.Key, pair.Value);
            }

            // Taken once here, and the dictionary is not changed after construction, so this list
            // stays in step with it.
            Subjects = _states.Keys.ToArray();
        }

        /// <summary>Gets the subjects in order.</summary>
        public IReadOnlyList<string> Subjects { get; }

        /// <summary>Copies the current state of every subject of a view.</summary>
        public static StateSnapshot Capture(IStateView states)
        {
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }

            var all = new List<KeyValuePair<string, CurrentState>>();
            foreach (var subject in states.Subjects)
            {
                // Without this check, a view that lists a subject but fails TryGet would pass a
                // null state to the constructor, which would reject it with a less specific
                // message.
                if (!states.TryGet(subject, out var state))
                {
                    throw new ArgumentException(
                        "The view lists " + subject + " but holds no state for it.",
                        nameof(states));
                }

                // The CurrentState instances are kept as the view returned them, not rebuilt.
                all.Add(new KeyValuePair<string, CurrentState>(subject, state));
            }

            return new StateSnapshot(all);
        }

        /// <summary>Gets the state of a subject.</summary>
        public bool TryGet(string subject, out CurrentState state)
        {
            if (subject != null && _states.TryGetValue(subject, out var held))
            {
                state = held;
                return true;
            }

            state = null;
            return false;
        }

        /// <summary>Writes the snapshot; <see cref="FromBytes"/> reads it back.</summary>
        public byte[] ToBytes()
        {
            var text = new StringBuilder();
            // The reader splits records on newline and fields on tab, which is why subjects and
            // witness ids pass through TextRecords.Escape.
            text.Append(Header).Append('\n');

            foreach (var pair in _states)
            {
                var state = pair.Value;
                // An S record is the type tag plus eight fields, and FromBytes reads them in
                // exactly this order and expects nine in all.
                TextRecords.Line(text, "S",
                    TextRecords.Escape(pair.Key),
                    state.State.ToString(),
                    TextRecords.Name(state.PhantomReason),
                    TextRecords.Name(state.IndeterminateReason),
                    TextRecords.Optional(state.RuleId),
                    TextRecords.Instant(state.Since),
                    TextRecords.Instant(state.ExpectedFrom),
                    TextRecords.Count(state.Witness.TotalCount));

                // Witness ids come straight after their subject's S record, and the reader
                // attaches each SW line to the S line before it.
                foreach (var id in state.Witness.Ids)
                {
                    TextRecords.Line(text, "SW", TextRecords.Escape(pair.Key), TextRecords.Escape(id));
                }
            }

            var body = Encoding.UTF8.GetBytes(text.ToString());
            // The trailer is not part of what is hashed; the digest covers exactly the body bytes,
            // header included.
            var trailer = Encoding.UTF8.GetBytes(
                "T" + "\t" + TextRecords.Count(_states.Count) + "\t" + TextRecords.Sha256Hex(body, body.Length) + "\n");

            var all = new byte[body.Length + trailer.Length];
            Buffer.BlockCopy(body, 0, all, 0, body.Length);
            Buffer.BlockCopy(trailer, 0, all, body.Length, trailer.Length);
            return all;
        }

        /// <summary>Reads a snapshot written with <see cref="ToBytes"/>.</summary>
        public static StateSnapshot FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            string text;
            try
            {
                // The second argument makes decoding throw on invalid bytes instead of
                // substituting replacement characters, and that exception is rewrapped below.
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (ArgumentException e)
            {
                throw new FormatException("The state snapshot is not valid UTF-8.", e);
            }

            // Because the text ends with a newline, the split yields an empty last element. An
            // empty snapshot gives exactly three elements (the header, the trailer and an empty
            // string), which is why fewer than three is rejected.
            var lines = text.Split('\n');
            if (lines.Length < 3 || lines[0] != Header || lines[lines.Length - 1].Length != 0)
            {
                throw new FormatException(
                    "A state snapshot starts with '" + Header + "', ends with its trailer and a newline.");
            }

            var trailer = lines[lines.Length - 2].Split('\t');
            if (trailer.Length != 3 || trailer[0] != "T")
            {
                throw new FormatException("The state snapshot has no trailer.");
            }

            // This is the length of the trailer line plus its newline, so bytes.Length minus it is
            // the body length; for a 1,000-byte input with a 70-byte trailer line, the digest is
            // taken over the first 929 bytes.
            var bodyBytes = Encoding.UTF8.GetByteCount(lines[lines.Length - 2]) + 1;
            if (!string.Equals(
                    TextRecords.Sha256Hex(bytes, bytes.Length - bodyBytes),
                    trailer[2],
                    StringComparison.Ordinal))
            {
                throw new FormatException(
                    "The state snapshot's checksum does not match: it is cut short or changed.");
            }

            var states = new List<KeyValuePair<string, CurrentState>>();
            Pending current = null;

            for (var i = 1; i < lines.Length - 2; i++)
            {
                var fields = lines[i].Split('\t');
                try
                {
                    switch (fields[0])
                    {
                        case "S":
                            // A subject's record is complete only when the next S line arrives, so
                            // the previous one is built here; the last one is built after the
                            // loop.
                            TextRecords.Fields(fields, 9);
                            if (current != null)
                            {
                                states.Add(current.Build());
                            }

                            current = new Pending(
                                TextRecords.Unescape(fields[1]),
                                TextRecords.ReadName<PlatformState>(fields[2]),
                                TextRecords.ReadOptionalName<PhantomReason>(fields[3]),
                                TextRecords.ReadOptionalName<IndeterminateReason>(fields[4]),
                                TextRecords.ReadOptional(fields[5]),
                                TextRecords.ReadRequiredInstant(fields[6]),
                                TextRecords.ReadInstant(fields[7]),
                                TextRecords.ReadCount(fields[8]));
                            break;
                        case "SW":
                            TextRecords.Fields(fields, 3);
                            // An SW line must name the subject of the most recent S line, and an
                            // SW line that comes before any S line is rejected as well.
                            if (current == null || current.Subject != TextRecords.Unescape(fields[1]))
                            {
                                throw new FormatException(
                                    string.Format("Line {0} names a subject that is not the one before it.", i + 1));
                            }

                            current.Witnesses.Add(TextRecords.Unescape(fields[2]));
                            break;
                        default:
                            throw new FormatException(
                                string.Format("Line {0} has an unknown record type '{1}'.", i + 1, fields[0]));
                    }
                }
                catch (ArgumentException e)
                {
                    // ArgumentExceptions from the TextRecords readers become FormatExceptions that
                    // name the failing line. FormatExceptions thrown above are not
                    // ArgumentExceptions and pass through unchanged.
                    throw new FormatException(
                        string.Format("Line {0} is not a valid record: {1}", i + 1, e.Message), e);
                }
            }

            StateSnapshot snapshot;
            try
            {
                if (current != null)
                {
                    states.Add(current.Build());
                }

                // The constructor's checks (blank, null and repeated subjects) and
                // Witness.Restore's checks (blank or repeated ids, or a total smaller than the ids
                // kept) raise ArgumentException here and are rewrapped.
                snapshot = new StateSnapshot(states);
            }
            catch (ArgumentException e)
            {
                throw new FormatException("The state snapshot is not valid: " + e.Message, e);
            }

            // The trailer's count is checked against the subjects actually read, separately from
            // the digest.
            if (TextRecords.ReadCount(trailer[1]) != snapshot.Subjects.Count)
            {
                throw new FormatException(
                    "The state snapshot's trailer counts a different number of subjects.");
            }

            // Restore sorts witness ids and the dictionary sorts subjects, so input with either
            // out of order parses into a snapshot whose own bytes differ from the input. Comparing
            // the two rejects any layout ToBytes would not write.
            if (!snapshot.ToBytes().SequenceEqual(bytes))
            {
                throw new FormatException(
                    "The state snapshot is not in canonical form (subjects or witnesses out of order).");
            }

            return snapshot;
        }

        /// <summary>
        /// Holds one S record's fields and collects its SW ids until Build turns them into a
        /// subject and state pair.
        /// </summary>
        private sealed class Pending
        {
            public Pending(
                string subject,
                PlatformState state,
                PhantomReason? phantomReason,
                IndeterminateReason? indeterminateReason,
                string ruleId,
                DateTimeOffset since,
                DateTimeOffset? expectedFrom,
                int witnessTotal)
            {
                Subject = subject;
                _state = state;
                _phantomReason = phantomReason;
                _indeterminateReason = indeterminateReason;
                _ruleId = ruleId;
                _since = since;
                _expectedFrom = expectedFrom;
                _witnessTotal = witnessTotal;
            }

            public string Subject { get; }

            public List<string> Witnesses { get; } = new List<string>();

            public KeyValuePair<string, CurrentState> Build()
            {
                return new KeyValuePair<string, CurrentState>(
                    Subject,
                    new CurrentState(
                        _state,
                        _phantomReason,
                        _indeterminateReason,
                        _ruleId,
                        _since,
                        Witness.Restore(Witnesses, _witnessTotal),
                        _expectedFrom));
            }

            private readonly PlatformState _state;
            private readonly PhantomReason? _phantomReason;
            private readonly IndeterminateReason? _indeterminateReason;
            private readonly string _ruleId;
            private readonly DateTimeOffset _since;
            private readonly DateTimeOffset? _expectedFrom;
            private readonly int _witnessTotal;
        }
    }
}
