using System;
using System.Diagnostics;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// Whether a phantom is taken for a queue, and since when it has been standing.
    /// </summary>
    public sealed class PhantomStanding
    {
        /// <summary>
        /// Time since the process started. Elapsed, not wall time, so clock corrections do not affect it.
        /// </summary>
        static readonly Stopwatch Elapsed = Stopwatch.StartNew();

        /// <summary>
        /// Monotonic time since process start; pass this as the now argument to Mark and For.
        /// </summary>
        public static TimeSpan Now => Elapsed.Elapsed;

        public bool IsQueue { get; }
        public TimeSpan Since { get; }

        /// <summary>
        /// Records the current state. The start time of an existing standing is kept; without one,
        /// the standing starts at <paramref name="now"/>.
        /// </summary>
        public static PhantomStanding Mark(PhantomStanding current, bool isQueue, TimeSpan now)
        {
            // An existing standing keeps its start even when isQueue flips, so Since records when
            // the standing first began, not when the state last changed.
            return new PhantomStanding(isQueue, current?.Since ?? now);
        }

        /// <summary>
        /// How long the standing has lasted at now.
        /// </summary>
        public TimeSpan For(TimeSpan now)
        {
            // A now earlier than Since yields zero rather than a negative span.
            return now > Since ? now - Since : TimeSpan.Zero;
        }

        PhantomStanding(bool isQueue, TimeSpan since)
        {
            IsQueue = isQueue;
            Since = since;
        }
    }

    /// <summary>
    /// Builds the tags a phantom carries for its state.
    /// </summary>
    public static class PhantomStateTags
    {
        /// <summary>
        /// The tags for an existing node: its name (or the facility key when it has none), the
        /// phantom tag, the state tag and, when given, an evidence key.
        /// </summary>
        public static string[] InPlace(string existingName, string facilityKey, string phantomTag,
            string stateTag, string evidenceKey = null)
        {
            // Phantom and state tags must be non-empty; the name may fall back to the facility
            // key.
            if (string.IsNullOrEmpty(phantomTag))
                throw new ArgumentException("A phantom needs its phantom tag.", nameof(phantomTag));

            if (string.IsNullOrEmpty(stateTag))
                throw new ArgumentException("A phantom needs to say which state it is in.", nameof(stateTag));

            // A blank or whitespace name is replaced by the facility key, which may itself be null
            // here.
            var name = string.IsNullOrWhiteSpace(existingName) ? facilityKey : existingName;

            // The evidence key is appended only when non-empty, giving three or four tags.
            return string.IsNullOrEmpty(evidenceKey)
                ? new[] { name, phantomTag, stateTag }
                : new[] { name, phantomTag, stateTag, evidenceKey };
        }

        /// <summary>
        /// The tags for a newly minted phantom, which is named by its facility key.
        /// </summary>
        public static string[] Minted(string facilityKey, string phantomTag, string stateTag)
        {
            // A minted phantom has no other name, so its key must not be blank.
            if (string.IsNullOrWhiteSpace(facilityKey))
                throw new ArgumentException("A minted phantom is named by its key.", nameof(facilityKey));

            return InPlace(facilityKey, facilityKey, phantomTag, stateTag);
        }

        /// <summary>
        /// The tags to put back once a node stops being a phantom: the tags captured before,
        /// or else only the first of the current tags.
        /// </summary>
        public static string[] RestoredAfterPhantom(string[] before, string[] current)
        {
            // Tags captured earlier win whenever any were captured.
            if (before != null && before.Length > 0)
                return before;

            // With nothing captured and no current tags, the node ends up with no tags.
            if (current == null || current.Length == 0)
                return System.Array.Empty<string>();

            // Keeps only the first current tag, which InPlace always puts as the name, dropping
            // the phantom and state tags.
            return new[] { current[0] };
        }
    }
}
