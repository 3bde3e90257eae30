using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IF.APM.Inference
{
    /// <summary>One named part of an envelope and its SHA-256.</summary>
    public sealed class EnvelopeEntry
    {
        internal EnvelopeEntry(string name, int length, string sha256)
        {
            Name = name;
            Length = length;
            Sha256 = sha256;
        }

        /// <summary>What the part is: evidence or state, today.</summary>
        public string Name { get; }

        /// <summary>Its length in bytes.</summary>
        public int Length { get; }

        /// <summary>Its SHA-256, 64 lowercase hex digits.</summary>
        public string Sha256 { get; }
    }

    /// <summary>
    /// A bundle of named, SHA-256-checked byte parts — a sweep's evidence and the graph's
    /// current state, moved together.
    /// </summary>
    /// <remarks>
    /// <para>It starts with <code>if.apm.inference.envelope 1</code> and carries a manifest
    /// naming every part, its length, and its hash, and then the parts in name order. The
    /// envelope reads only the headers, checks every count and hash, and hands the parts back
    /// unparsed. Bytes after the last part the manifest names are rejected rather than
    /// skipped.</para>
    /// </remarks>
    public sealed class InferenceEnvelope
    {
        /// <summary>Begins an envelope and its generation.</summary>
        public const string Header = "if.apm.inference.envelope 1";

        /// <summary>The part a node's evidence travels in.</summary>
        public const string EvidencePart = "evidence";

        /// <summary>The part the last sweep's findings travel in.</summary>
        public const string StatePart = "state";

        /// <summary>The longest name a part may have.</summary>
        public const int MaxNameLength = 64;

        /// <summary>
        /// Sorted with an ordinal comparer, so the manifest, the part order and the written bytes
        /// follow one fixed name order whatever order the parts came in.
        /// </summary>
        private readonly SortedDictionary<string, byte[]> _parts;

        /// <summary>
        /// Bundles the parts, naming each: lowercase letters and digits, and after the first
        /// character also '.', '-', '_'.
        /// </summary>
        public InferenceEnvelope(IEnumerable<KeyValuePair<string, byte[]>> parts)
        {
            if (parts == null) throw new ArgumentNullException(nameof(parts));

            _parts = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var part in parts)
            {
                if (!IsName(part.Key)) throw new ArgumentException(
                    $"'{part.Key}' is not a part name.", nameof(parts));
                if (part.Value == null) throw new ArgumentException(
                    $"Part {part.Key} has no bytes.", nameof(parts));
                // A duplicate name is rejected here instead of letting SortedDictionary.Add throw,
                // so that the caller gets a message naming the part.
                if (_parts.ContainsKey(part.Key)) throw new ArgumentException(
                    $"The part {part.Key} appears twice.", nameof(parts));
                // The bytes are cloned so that a caller who changes its array afterwards cannot
                // make a part disagree with its manifest hash.
                _parts.Add(part.Key, (byte[])part.Value.Clone());
            }

            Names = _parts.Keys.ToArray();
            // The hashes are taken once, when the envelope is built; because parts are never
            // handed out uncloned, they stay true for the envelope's life.
            Manifest = _parts.Select(p => new EnvelopeEntry(p.Key, p.Value.Length, Sha256Of(p.Value)))
                .ToArray();
        }

        /// <summary>The part names, in name order.</summary>
        public IReadOnlyList<string> Names { get; }

        /// <summary>The manifest: each part's length and SHA-256, in name order.</summary>
        public IReadOnlyList<EnvelopeEntry> Manifest { get; }

        /// <summary>A part's SHA-256: 64 lowercase hex digits.</summary>
        public static string Sha256Of(byte[] partBytes)
        {
            if (partBytes == null) throw new ArgumentNullException(nameof(partBytes));
            return TextRecords.Sha256Hex(partBytes, partBytes.Length);
        }

        /// <summary>
        /// Bundles parts from a store, whose index carries each part's hash: the parts are
        /// checked against those hashes, so every part they bundle is known to be exactly
        /// what was stored under its name.
        /// </summary>
        /// <remarks>
        /// The stored hashes must name exactly the parts given. A stored part that is cut
        /// short or changed is rejected, and so is a part whose name the index gives no hash.
        /// </remarks>
        public static InferenceEnvelope FromStoredParts(
            IEnumerable<KeyValuePair<string, byte[]>> parts,
            IReadOnlyDictionary<string, string> sha256ByName)
        {
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            if (sha256ByName == null) throw new ArgumentNullException(nameof(sha256ByName));

            var envelope = new InferenceEnvelope(parts);
            // Comparing counts first means that a stored hash naming a part that was not given
            // fails, since the loop below only looks up the names that were given.
            if (sha256ByName.Count != envelope.Manifest.Count)
                throw new FormatException("The stored hashes do not name exactly the parts given.");

            foreach (var entry in envelope.Manifest)
            {
                if (!sha256ByName.TryGetValue(entry.Name, out var stored))
                    throw new FormatException($"Part {entry.Name} has no stored hash.");
                // This is an ordinal comparison, so a stored hash written in uppercase hex never
                // matches.
                if (!string.Equals(stored, entry.Sha256, StringComparison.Ordinal))
                    throw new FormatException(
                        $"Part {entry.Name} does not match its stored hash: it is cut short or changed.");
            }

            return envelope;
        }

        /// <summary>One part's bytes, if the envelope carries it.</summary>
        public bool TryGetPart(string name, out byte[] bytes)
        {
            if (name != null && _parts.TryGetValue(name, out var found))
            {
                // A clone goes out so that the caller cannot change the bytes the manifest hashes
                // describe.
                bytes = (byte[])found.Clone();
                return true;
            }
            bytes = null;
            return false;
        }

        /// <summary>The node's state part, read; not if the part is missing or broken.</summary>
        public bool TryReadState(out StateSnapshot state)
        {
            // The part's own array goes to the reader without a clone, so the reader must not
            // change it.
            state = _parts.TryGetValue(StatePart, out var bytes)
                ? StateSnapshot.FromBytes(bytes) : null;
            return state != null;
        }

        /// <summary>The node's evidence part, read; not if the part is missing or broken.</summary>
        public bool TryReadEvidence(out EvidenceSnapshot evidence)
        {
            evidence = _parts.TryGetValue(EvidencePart, out var bytes)
                ? EvidenceSnapshot.FromBytes(bytes) : null;
            return evidence != null;
        }

        /// <summary>The envelope's bytes; reading them gives it back, parts and all.</summary>
        public byte[] ToBytes()
        {
            using (var bytes = new MemoryStream())
            {
                Write(bytes, Header + "\n");
                // The counts are written with TextRecords.Count, which ReadHead reads back with
                // TextRecords.ReadCount; the two must stay paired.
                Write(bytes, "M\t" + TextRecords.Count(Manifest.Count) + "\n");

                foreach (var entry in Manifest)
                    Write(bytes, "P\t" + entry.Name + "\t" + TextRecords.Count(entry.Length)
                        + "\t" + entry.Sha256 + "\n");

                foreach (var part in _parts.Values)
                {
                    bytes.Write(part, 0, part.Length);
                    // Each part is followed by a newline, which FromBytes requires after the
                    // declared length; that newline is how a wrong length shows up.
                    bytes.WriteByte((byte)'\n');
                }

                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Reads an envelope's manifest: the parts it carries, their lengths, and their
        /// hashes, with no part's bytes touched.
        /// </summary>
        public static IReadOnlyList<EnvelopeEntry> ReadManifest(byte[] bytes)
        {
            return ReadHead(bytes, out _);
        }

        /// <summary>Reads an envelope's bytes; throws when they are not the envelope.</summary>
        public static InferenceEnvelope FromBytes(byte[] bytes)
        {
            var manifest = ReadHead(bytes, out var at);
            var parts = new List<KeyValuePair<string, byte[]>>(manifest.Count);

            foreach (var entry in manifest)
            {
                // The subtraction keeps the length check from overflowing: the part's bytes and
                // their trailing newline must both fit before the end. A 10-byte part at offset 90
                // needs at least 101 bytes.
                if (entry.Length > bytes.Length - at - 1 || bytes[at + entry.Length] != '\n')
                    throw new FormatException($"Part {entry.Name} is cut short.");

                var partBytes = new byte[entry.Length];
                Buffer.BlockCopy(bytes, at, partBytes, 0, entry.Length);
                // The step skips the part and its trailing newline.
                at += entry.Length + 1;

                if (!string.Equals(Sha256Of(partBytes), entry.Sha256, StringComparison.Ordinal))
                    throw new FormatException(
                        $"Part {entry.Name} does not match its SHA-256: it is cut short or changed.");

                parts.Add(new KeyValuePair<string, byte[]>(entry.Name, partBytes));
            }

            // The part bytes are followed only by their newlines, so any extra bytes would be
            // stored but never hashed; they are rejected.
            if (at != bytes.Length)
                throw new FormatException("The envelope has bytes after its last part.");

            InferenceEnvelope envelope;
            try
            {
                // The constructor rejects duplicate or invalid names again; its ArgumentException
                // is turned into a FormatException so that callers catch one type for bad input.
                envelope = new InferenceEnvelope(parts);
            }
            catch (ArgumentException e)
            {
                throw new FormatException($"The inference envelope is not valid: {e.Message}", e);
            }

            // The bytes are written again and must match exactly, which rejects parts out of name
            // order and any other encoding that is not the one ToBytes writes.
            if (!envelope.ToBytes().SequenceEqual(bytes))
                throw new FormatException(
                    "The inference envelope is not in canonical form (parts out of name order).");

            return envelope;
        }

        private static IReadOnlyList<EnvelopeEntry> ReadHead(byte[] bytes, out int at)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));

            at = 0;
            if (ReadLine(bytes, ref at) != Header)
                throw new FormatException($"An inference envelope starts with '{Header}'.");

            var count = ReadLine(bytes, ref at).Split('\t');
            if (count.Length != 2 || count[0] != "M")
                throw new FormatException("An inference envelope's second line is its manifest count.");

            var total = TextRecords.ReadCount(count[1]);
            var manifest = new List<EnvelopeEntry>();

            // The count comes from the input, but every line is read from the bytes, so a huge
            // count ends with "cut short" rather than with a long loop.
            for (var i = 0; i < total; i++)
            {
                var fields = ReadLine(bytes, ref at).Split('\t');
                if (fields.Length != 4 || fields[0] != "P")
                    throw new FormatException($"Manifest line {i + 1} is not a part.");
                if (!IsName(fields[1])) throw new FormatException(
                    $"'{fields[1]}' is not a part name.");
                if (!IsSha256(fields[3])) throw new FormatException(
                    $"Part {fields[1]}'s hash is not 64 lowercase hex digits.");

                manifest.Add(new EnvelopeEntry(fields[1], TextRecords.ReadCount(fields[2]), fields[3]));
            }

            return manifest;
        }

        private static bool IsSha256(string value)
        {
            // Only lowercase hex is accepted, which matches the form Sha256Of returns and the
            // ordinal comparisons made against it.
            return value.Length == 64 && value.All(c =>
                (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        private static bool IsName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength) return false;

            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                var simple = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                // A character other than a lowercase letter or a digit is allowed only from the
                // second position on, and then only as '.', '_' or '-'.
                if (!simple && (i == 0 || !(c == '.' || c == '_' || c == '-'))) return false;
            }

            return true;
        }

        private static void Write(Stream stream, string ascii)
        {
            var bytes = Encoding.ASCII.GetBytes(ascii);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadLine(byte[] bytes, ref int at)
        {
            var start = at;
            while (at < bytes.Length && bytes[at] != '\n')
            {
                // Header lines are limited to printable ASCII and a bounded length, so part bytes
                // read by mistake as a line fail quickly.
                if (bytes[at] > 0x7e || at - start > 160)
                    throw new FormatException($"At byte {start}: not an envelope line.");
                at++;
            }

            if (at == bytes.Length) throw new FormatException(
                "The inference envelope is cut short.");

            var line = Encoding.ASCII.GetString(bytes, start, at - start);
            // This step moves past the newline, so that the next read starts on the following
            // line.
            at++;
            return line;
        }
    }
}
