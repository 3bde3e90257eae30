/*
 * Updates a caller-to-callee edge's learned call cadences by folding one window of call timestamps
 * over the records already held for it, with no I/O and no clock. Fold checks its inputs and hands
 * them to Edge, which wraps each record in a mutable Draft: one discovery row that has no cadence
 * kind and holds recent runs, plus the cadence rows. Edge.Fold first handles a stale watermark or
 * an already-folded pass. Otherwise it merges stored and new runs, then either relearns or judges
 * each cadence and discovers new ones. It stamps every draft with the pass's AsOf, and Result
 * turns the drafts back into records in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// The learner: a pure fold of one more window of call times over an edge's expectations.
    /// </summary>
    public static class ExpectationLearner
    {
        /// <summary>
        /// One bit per DayOfWeek (Sunday is bit 0, Saturday bit 6), so 127 means a daily wall-clock
        /// cadence has been seen on all seven weekdays.
        /// </summary>
        private const int AllWeekdays = 127;

        /// <summary>
        /// Day and Week are the only wall-clock periods; the code compares them by exact equality,
        /// so a draft's Period must be exactly one of these to get daily or weekly handling.
        /// </summary>
        private static readonly TimeSpan Day = TimeSpan.FromDays(1);
        private static readonly TimeSpan Week = TimeSpan.FromDays(7);

        /// <summary>
        /// How far the run history reaches back, before the weekly tolerance that keeps a run near the
        /// window's edge.
        /// </summary>
        private static readonly TimeSpan RecentRunsAge = TimeSpan.FromDays(21);

        /// <summary>
        /// Folds one window over the edge's prior expectations. No I/O, no clock: <paramref name="prior"/>
        /// is what this service holds for the edge (empty if it never watched it), the window is
        /// the pass, and the answer is the updated expectations - or, for a pass already folded, the
        /// loaded ones with no changes.
        /// </summary>
        public static LearningResult Fold(IEnumerable<ExpectationRecord> prior, LearningPass pass, LearningOptions options)
        {
            if (prior is null) { throw new ArgumentNullException(nameof(prior)); }
            if (pass is null) { throw new ArgumentNullException(nameof(pass)); }
            if (options is null) { throw new ArgumentNullException(nameof(options)); }
            // Both ids are required because a synthesized discovery row and any new cadence take
            // them from the pass.
            if (string.IsNullOrWhiteSpace(pass.CallerId) || string.IsNullOrWhiteSpace(pass.CalleeId))
            {
                throw new ArgumentException("A pass names its caller and callee.", nameof(pass));
            }
            // ObservedFrom may equal AsOf, but the window may not run backwards; InGap and Relearn
            // both rely on this ordering.
            if (pass.ObservedFrom > pass.AsOf)
            {
                throw new ArgumentException("A pass cannot observe from after its AsOf.", nameof(pass));
            }

            // ToList enumerates the whole sequence, so a null record throws here, before any work
            // is done.
            var records = prior.Select(r => r ?? throw new ArgumentException("Records cannot contain null.", nameof(prior))).ToList();
            // Records must match the caller exactly, but the callee may differ: Rekey moves
            // mismatched rows onto the pass's callee.
            if (records.Any(r => !StringComparer.Ordinal.Equals(r.CallerId, pass.CallerId)))
            {
                throw new ArgumentException("Every record must belong to the pass's caller.", nameof(prior));
            }
            // A record with no Kind is the discovery row; zero such rows is allowed and the Edge
            // constructor makes one.
            if (records.Count(r => r.IsDiscovery) > 1) { throw new ArgumentException("An edge has one discovery row.", nameof(prior)); }

            var engine = new Edge(records, pass, options);
            return engine.Fold();
        }

        /// <summary>
        /// Holds one fold's working state: the pass, the options, the time zone used for wall-clock
        /// math, and the drafts; it is built for a single Fold call.
        /// </summary>
        private sealed class Edge
        {
            private readonly LearningPass _pass;
            private readonly LearningOptions _options;
            private readonly TimeZoneInfo _zone;
            /// <summary>
            /// With no zone, UTC is used, and a DaylightSavingHold is added to wall-clock lateness
            /// and used to recognise shifted runs.
            /// </summary>
            private readonly bool _noZone;
            private readonly Draft _discovery;
            /// <summary>
            /// Starts with the cadence rows from the store; Create appends newly discovered
            /// cadences so Result and the LastPassAt stamp include them.
            /// </summary>
            private readonly List<Draft> _scheduled;

            public Edge(List<ExpectationRecord> records, LearningPass pass, LearningOptions options)
            {
                (_pass, _options, _zone, _noZone) = (pass, options, pass.TimeZone ?? TimeZoneInfo.Utc, pass.TimeZone == null);
                // An edge never watched before has no discovery row, so a blank one carrying the
                // pass's ids is made to hold runs and the last pass time.
                var found = records.FirstOrDefault(r => r.IsDiscovery)
                    ?? new ExpectationRecord { CallerId = pass.CallerId, CalleeId = pass.CalleeId };
                _discovery = new Draft(found);
                _scheduled = records.Where(r => !r.IsDiscovery).Select(r => new Draft(r)).ToList();
            }

            /// <summary>
            /// Built on each use, discovery first, so drafts added by Create during this fold are
            /// included.
            /// </summary>
            private IEnumerable<Draft> All => new[] { _discovery }.Concat(_scheduled);

            /// <summary>
            /// Under patchy or treated-as-patchy receive, misses are recorded as flagged and cost a
            /// learning draft nothing.
            /// </summary>
            private bool Patchy =>
                _pass.Completeness == ReceiveCompleteness.Patchy
                || (_pass.Completeness == ReceiveCompleteness.Unmeasured && _options.Rules.UnmeasuredCompleteness == UnmeasuredCompleteness.TreatAsPatchy);

            public LearningResult Fold()
            {
                // A stale watermark means the window cannot be trusted: each draft only counts a
                // skipped pass, and LastPassAt is not advanced, so a later pass can still cover
                // this time.
                if (_pass.WatermarkStale)
                {
                    foreach (var draft in All)
                    {
                        draft.SkippedPasses++;
                        draft.Changes.Add(LearningChange.PassSkipped);
                    }
                    return Result(false);
                }
                // Duplicate detection looks only at the discovery row's LastPassAt; a pass at or
                // before it returns the loaded records unchanged, with no changes or cycles.
                if (_discovery.LastPassAt.HasValue && _pass.AsOf <= _discovery.LastPassAt.Value)
                {
                    return Result(true);
                }

                // Rekeying comes first so every output record, including unchanged ones, carries
                // the pass's callee.
                foreach (var draft in All) { Rekey(draft); }

                var previous = _discovery.LastPassAt;
                // Stored runs and this pass's calls are joined into one sorted list; anything
                // starting after AsOf is ignored, and runs closer than RunGap coalesce, so calls
                // seen again in an overlapping window do not form new runs.
                var runs = MergeRuns(
                    _discovery.RecentRuns.Where(r => r.Start <= _pass.AsOf),
                    RunsOf(_pass.Calls.Where(c => c <= _pass.AsOf)));
                if (_pass.Relearn)
                {
                    Relearn(runs);
                }
                else
                {
                    // Existing drafts are judged before Discover, so a cadence found in this pass
                    // is not also judged against the runs that created it.
                    foreach (var draft in _scheduled) { Judge(draft, runs, previous); }
                    Discover(runs);
                }

                // Continuity and pruned runs are derived from the merged list, which Relearn may
                // have trimmed to the window.
                _discovery.Continuous = IsContinuous(runs);
                _discovery.RecentRuns = Prune(runs);
                foreach (var draft in All) { draft.LastPassAt = _pass.AsOf; }
                return Result(false);
            }

            /// <summary>
            /// Output order is deterministic: the discovery row first, then cadences by ordinal
            /// SortKey. A duplicate returns each Original as loaded, with empty changes and cycles.
            /// </summary>
            private LearningResult Result(bool duplicate)
            {
                var items = new List<LearningItem>();
                foreach (var draft in All.OrderBy(d => d.IsDiscovery ? 0 : 1).ThenBy(d => d.SortKey, StringComparer.Ordinal))
                {
                    var record = duplicate ? draft.Original : draft.ToRecord();
                    items.Add(new LearningItem(
                        record,
                        duplicate,
                        duplicate ? Array.Empty<LearningChange>() : draft.Changes.ToArray(),
                        duplicate ? Array.Empty<CycleJudgement>() : draft.Cycles.ToArray(),
                        _pass.AsOf));
                }
                return new LearningResult(items);
            }

            /// <summary>
            /// The previous callee is appended to the history before the id changes, so the history
            /// lists every earlier callee in order.
            /// </summary>
            private void Rekey(Draft d)
            {
                if (StringComparer.Ordinal.Equals(d.CalleeId, _pass.CalleeId)) { return; }
                d.CalleeHistory.Add(d.CalleeId);
                d.CalleeId = _pass.CalleeId;
                d.Changes.Add(LearningChange.CalleeRekeyed);
            }

            /// <summary>
            /// Runs are trimmed in place, so only runs from this window survive into RecentRuns and
            /// the continuity check. Retired drafts keep their state; every other draft restarts
            /// learning but keeps its period, offset and jitter.
            /// </summary>
            private void Relearn(List<LearnedRun> runs)
            {
                runs.RemoveAll(r => r.Start < _pass.ObservedFrom);
                _discovery.Changes.Add(LearningChange.Relearned);
                _discovery.RelearnedAt = _pass.AsOf;
                foreach (var draft in _scheduled.Where(d => d.Status != ExpectationStatus.Retired))
                {
                    draft.Status = ExpectationStatus.Learning;
                    draft.ObservedCycles = 0;
                    draft.FailedWindows = 0;
                    draft.ConsecutiveShifts = 0;
                    draft.WeekdaysObserved = 0;
                    draft.ObservedMaxDeviation = TimeSpan.Zero;
                    draft.RelearnedAt = _pass.AsOf;
                    draft.Changes.Add(LearningChange.Relearned);
                }
            }

            /// <summary>
            /// Only Learning and Active drafts with a period are judged; other statuses are left
            /// untouched by the pass.
            /// </summary>
            private void Judge(Draft d, List<LearnedRun> runs, DateTimeOffset? previous)
            {
                if (d.Status != ExpectationStatus.Learning && d.Status != ExpectationStatus.Active) { return; }
                if (!d.Period.HasValue) { return; }
                if (d.Kind == CadenceKind.Interval)
                {
                    JudgeInterval(d, runs, previous);
                    return;
                }
                JudgeWallClock(d, runs, previous);
            }

            /// <summary>
            /// Walks a cursor through the runs one period at a time: each run within tolerance of
            /// cursor plus period is a hit, each empty period is a miss, and each run moves the
            /// cursor to its own start so drift does not build up. Occurrences whose lateness
            /// deadline had already passed by judgedTo belong to an earlier pass and are not judged
            /// again.
            /// </summary>
            private void JudgeInterval(Draft d, List<LearnedRun> runs, DateTimeOffset? previous)
            {
                var period = d.Period.Value;
                var tolerance = LearningOptions.ToleranceFor(period);
                var lateness = tolerance + _pass.IngestLagAllowance;
                // The point up to which this draft was last judged, falling back to the edge's
                // previous pass, the draft's anchor, and then the window start.
                var judgedTo = d.LastPassAt ?? previous ?? d.AnchorAt ?? _pass.ObservedFrom;

                // Judging resumes from the last run already judged, or from the last confirmation
                // or anchor; with none of these there is no phase to judge against.
                var start = runs.Where(r => r.Start <= judgedTo).Select(r => (DateTimeOffset?)r.Start).LastOrDefault()
                    ?? d.LastConfirmedAt ?? d.AnchorAt;
                if (!start.HasValue) { return; }

                var cursor = start.Value;
                foreach (var run in runs.Where(r => r.Start > cursor && r.Start <= _pass.AsOf))
                {
                    // Jumps over whole periods that are already judged or cannot hold this run's
                    // occurrence, so a long gap does not cost one loop step per period; the
                    // earlier of the two limits keeps any occurrence still to be judged.
                    cursor = Skip(cursor, Earlier(judgedTo - lateness, run.Start - period - tolerance), period);
                    // Example with a 1 h period and 5 min tolerance: from a 00:00 cursor, a run at
                    // 03:02 makes 01:00 and 02:00 misses, then deviation is 2 min, so 03:00 is a
                    // hit and the cursor moves to 03:02.
                    while (run.Start - cursor > period + tolerance)
                    {
                        var occurrence = cursor + period;
                        if (occurrence + lateness > judgedTo) { Miss(d, occurrence, tolerance); }
                        cursor = occurrence;
                    }
                    var deviation = (run.Start - cursor - period).Duration();
                    if (deviation <= tolerance)
                    {
                        Hit(d, cursor + period, run.Start, deviation, tolerance);
                    }
                    else if (d.Status == ExpectationStatus.Learning)
                    {
                        // An off-cycle run breaks a learning streak; for an active draft it only
                        // re-phases the cursor.
                        d.ObservedCycles = 0;
                    }
                    cursor = run.Start;
                }

                // After the last run, each occurrence whose lateness deadline has passed by AsOf
                // is a miss; one still inside its lateness is left for the next pass.
                cursor = Skip(cursor, judgedTo - lateness, period);
                while (cursor + period + lateness <= _pass.AsOf)
                {
                    var occurrence = cursor + period;
                    if (occurrence + lateness > judgedTo) { Miss(d, occurrence, tolerance); }
                    cursor = occurrence;
                }
            }

            /// <summary>
            /// Generates the expected local-time occurrences and judges each one that is newly due:
            /// hit if a run is within tolerance, shift if a run sits one DaylightSavingHold away
            /// (only when no zone is set), otherwise miss.
            /// </summary>
            private void JudgeWallClock(Draft d, List<LearnedRun> runs, DateTimeOffset? previous)
            {
                var period = d.Period.Value;
                var tolerance = LearningOptions.ToleranceFor(period);
                var hold = _noZone ? _options.Rules.DaylightSavingHold : TimeSpan.Zero;
                var lateness = tolerance + _pass.IngestLagAllowance + hold;
                var judgedTo = d.LastPassAt ?? previous ?? d.AnchorAt ?? _pass.ObservedFrom;
                var confirmed = d.LastConfirmedAt ?? d.AnchorAt;
                // Occurrences up to the last confirmation plus tolerance were already counted as
                // hits and are skipped.
                var settled = confirmed.HasValue ? confirmed.Value + tolerance : DateTimeOffset.MinValue;

                foreach (var occurrence in Occurrences(d, judgedTo - lateness - period, _pass.AsOf))
                {
                    // Skips occurrences that are already settled, that were due by the previous
                    // judged-to point, or whose lateness has not yet run out by AsOf.
                    if (occurrence <= settled || occurrence + lateness <= judgedTo || occurrence + lateness > _pass.AsOf) { continue; }

                    var run = Nearest(runs, occurrence, tolerance);
                    if (run != null)
                    {
                        Hit(d, occurrence, run.Start, (run.Start - occurrence).Duration(), tolerance);
                        continue;
                    }
                    if (hold > TimeSpan.Zero)
                    {
                        // The shifted run must fall within the learned jitter, or within the full
                        // tolerance when no jitter is known; a later run is checked before an
                        // earlier one.
                        var within = d.Jitter.GetValueOrDefault(tolerance);
                        var later = Nearest(runs, occurrence + hold, within);
                        var earlier = later == null ? Nearest(runs, occurrence - hold, within) : null;
                        if (later != null || earlier != null)
                        {
                            Shift(d, occurrence, later != null ? hold : -hold, ((later ?? earlier).Start - occurrence).Duration());
                            continue;
                        }
                    }
                    Miss(d, occurrence, tolerance);
                }
            }

            /// <summary>
            /// Records a hit, resets the shift streak and moves LastConfirmedAt forward only.
            /// Confirmed is reported once per pass. Jitter widens only when a new worst deviation
            /// yields a larger jitter, and JitterWidened is reported only for active drafts. A
            /// learning draft activates after LearningCycles hits, and a daily wall-clock draft
            /// also needs all seven weekdays.
            /// </summary>
            private void Hit(Draft d, DateTimeOffset occurrence, DateTimeOffset run, TimeSpan deviation, TimeSpan tolerance)
            {
                d.Cycles.Add(new CycleJudgement(occurrence, ExpectationOutcomeKind.Hit, deviation, false));
                d.ConsecutiveShifts = 0;
                d.LastConfirmedAt = Later(d.LastConfirmedAt, run);
                if (!d.Changes.Contains(LearningChange.Confirmed)) { d.Changes.Add(LearningChange.Confirmed); }

                if (deviation > d.ObservedMaxDeviation)
                {
                    d.ObservedMaxDeviation = deviation;
                    var jitter = JitterFor(deviation, tolerance);
                    if (!d.Jitter.HasValue || jitter > d.Jitter.Value)
                    {
                        d.Jitter = jitter;
                        if (d.Status == ExpectationStatus.Active && !d.Changes.Contains(LearningChange.JitterWidened))
                        {
                            d.Changes.Add(LearningChange.JitterWidened);
                        }
                    }
                }

                if (d.Status != ExpectationStatus.Learning) { return; }
                d.ObservedCycles++;
                if (d.Kind == CadenceKind.WallClock && d.Period == Day)
                {
                    // The weekday is taken in the pass's zone, matching how occurrences are
                    // placed.
                    d.WeekdaysObserved |= 1 << (int)Local(run).DayOfWeek;
                }
                var qualified = d.ObservedCycles >= _options.Rules.LearningCycles
                    && (!(d.Kind == CadenceKind.WallClock && d.Period == Day) || d.WeekdaysObserved == AllWeekdays);
                if (qualified)
                {
                    d.Status = ExpectationStatus.Active;
                    d.Changes.Add(LearningChange.Activated);
                }
            }

            /// <summary>
            /// Counts consecutive hour-shifted runs; after ReanchorAfterShifts of them the offset
            /// moves by the shift and wraps into [0, period). Example: offset 00:30, shift -1 h,
            /// daily period gives -30 min, which wraps to 23:30.
            /// </summary>
            private void Shift(Draft d, DateTimeOffset occurrence, TimeSpan shift, TimeSpan deviation)
            {
                d.Cycles.Add(new CycleJudgement(occurrence, ExpectationOutcomeKind.Shifted, deviation, false));
                d.ConsecutiveShifts++;
                if (d.ConsecutiveShifts < _options.ReanchorAfterShifts) { return; }

                var period = d.Period.Value;
                var ticks = ((d.Offset ?? TimeSpan.Zero) + shift).Ticks % period.Ticks;
                d.Offset = TimeSpan.FromTicks(ticks < 0 ? ticks + period.Ticks : ticks);
                d.ConsecutiveShifts = 0;
                d.Changes.Add(LearningChange.AutoReanchor);
            }

            /// <summary>
            /// Sorts an unmatched occurrence into one of three outcomes: inside the gap between
            /// passes it is Skipped and resets learning progress without failing a window; under
            /// patchy receive it is a flagged miss with no penalty; otherwise it is a plain miss.
            /// Only a plain miss that ends a learning streak with progress fails a window and may
            /// make the draft Unlearnable.
            /// </summary>
            private void Miss(Draft d, DateTimeOffset occurrence, TimeSpan tolerance)
            {
                if (InGap(occurrence, tolerance))
                {
                    d.Cycles.Add(new CycleJudgement(occurrence, ExpectationOutcomeKind.Skipped, null, false));
                    d.SkippedPasses++;
                    if (d.Status == ExpectationStatus.Learning)
                    {
                        d.ObservedCycles = 0;
                        d.WeekdaysObserved = 0;
                    }
                    return;
                }
                if (Patchy)
                {
                    d.Cycles.Add(new CycleJudgement(occurrence, ExpectationOutcomeKind.Missed, null, true));
                    return;
                }

                d.Cycles.Add(new CycleJudgement(occurrence, ExpectationOutcomeKind.Missed, null, false));
                // Active drafts and learning drafts with no progress only record the miss; there
                // is no streak to lose.
                if (d.Status != ExpectationStatus.Learning || d.ObservedCycles == 0) { return; }

                d.ObservedCycles = 0;
                d.WeekdaysObserved = 0;
                d.FailedWindows++;
                d.Changes.Add(LearningChange.WindowFailed);
                if (d.FailedWindows >= _options.Rules.UnlearnableAfterFailedWindows)
                {
                    d.Status = ExpectationStatus.Unlearnable;
                    d.Changes.Add(LearningChange.Unlearnable);
                }
            }

            /// <summary>
            /// A gap exists only when this window starts after the previous pass ended; an
            /// occurrence within tolerance of that uncovered span could not have been observed.
            /// Example: last pass 10:00, window from 12:00, 5 min tolerance: 09:58 and 11:00 are in
            /// the gap, 12:06 is not.
            /// </summary>
            private bool InGap(DateTimeOffset occurrence, TimeSpan tolerance)
            {
                var lastPass = _discovery.LastPassAt;
                if (!lastPass.HasValue || _pass.ObservedFrom <= lastPass.Value) { return false; }
                return occurrence + tolerance > lastPass.Value && occurrence - tolerance < _pass.ObservedFrom;
            }

            /// <summary>
            /// Looks for new cadences in runs the live drafts do not explain. Continuous traffic
            /// and any live interval draft stop discovery. An interval fit is tried first, then
            /// daily time-of-day clusters. Weekly clusters are then sought among runs not explained
            /// by a blocking draft.
            /// </summary>
            private void Discover(List<LearnedRun> runs)
            {
                if (IsContinuous(runs)) { return; }

                var live = _scheduled.Where(d => d.Status != ExpectationStatus.Retired).ToList();
                if (live.Any(d => d.Kind == CadenceKind.Interval)) { return; }

                var unexplained = runs.Where(r => !live.Any(d => Explains(d, r))).ToList();
                if (TryInterval(unexplained)) { return; }
                DiscoverClusters(unexplained, Day);

                var weeklyCandidates = runs.Where(r => !live.Any(d => BlocksWeekly(d) && Explains(d, r))).ToList();
                DiscoverClusters(weeklyCandidates, Week);
            }

            /// <summary>
            /// A daily wall-clock draft blocks weekly discovery only once it has left Learning and
            /// is not Unlearnable; every other cadence always blocks it.
            /// </summary>
            private static bool BlocksWeekly(Draft d)
            {
                if (d.Kind == CadenceKind.WallClock && d.Period == Day)
                {
                    return d.Status != ExpectationStatus.Learning && d.Status != ExpectationStatus.Unlearnable;
                }
                return true;
            }

            /// <summary>
            /// True when the latest run is recent enough that the next occurrence is not yet
            /// overdue, so a pattern that has already stopped is not learned.
            /// </summary>
            private bool Current(LearnedRun latest, TimeSpan period, bool wallClock)
            {
                var hold = wallClock && _noZone ? _options.Rules.DaylightSavingHold : TimeSpan.Zero;
                return _pass.AsOf - latest.Start <= period + LearningOptions.ToleranceFor(period) + _pass.IngestLagAllowance + hold;
            }

            /// <summary>
            /// Tries suffixes of the runs, dropping the oldest first while at least DiscoveryRuns
            /// remain, and fits an average spacing whose every gap is within tolerance. The first
            /// suffix that fits decides: not current means no cadence, near a day or week becomes
            /// wall-clock, and a sub-daily period of an hour or more that divides a day returns
            /// false so daily clusters can pick up each time of day.
            /// </summary>
            private bool TryInterval(List<LearnedRun> runs)
            {
                if (runs.Count < _options.DiscoveryRuns) { return false; }

                for (var skip = 0; skip <= runs.Count - _options.DiscoveryRuns; skip++)
                {
                    var candidate = runs.Skip(skip).ToList();
                    var gaps = Gaps(candidate);
                    // Average spacing from first to last start, e.g. runs at 00:00, 00:10, 00:20
                    // and 00:31 give 31 min / 3 = 10 min 20 s.
                    var period = TimeSpan.FromTicks((candidate[candidate.Count - 1].Start - candidate[0].Start).Ticks / (candidate.Count - 1));
                    var tolerance = LearningOptions.ToleranceFor(period);
                    if (period < _options.MinimumPeriod || period > _options.MaximumPeriod || gaps.Any(g => (g - period).Duration() > tolerance))
                    {
                        continue;
                    }

                    if (!Current(candidate[candidate.Count - 1], period, period >= Day)) { return false; }
                    if ((period - Day).Duration() <= LearningOptions.ToleranceFor(Day)) { return CreateWallClock(candidate, Day); }
                    if ((period - Week).Duration() <= LearningOptions.ToleranceFor(Week)) { return CreateWallClock(candidate, Week); }
                    if (period >= TimeSpan.FromHours(1) && period < Day && DividesADay(period, tolerance)) { return false; }

                    var record = new ExpectationRecord { CallerId = _pass.CallerId, CalleeId = _pass.CalleeId };
                    Create(
                        new Draft(record) { Kind = CadenceKind.Interval, Period = period, Offset = TimeSpan.Zero },
                        candidate,
                        gaps.Select(g => (g - period).Duration()).ToList(),
                        tolerance);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Rounds the number of periods per day and checks that this many periods make a day
            /// within that many tolerances. Example: 8 h gives 3 per day exactly; 7 h rounds to 3,
            /// and 21 h is 3 h short of a day.
            /// </summary>
            private static bool DividesADay(TimeSpan period, TimeSpan tolerance)
            {
                var perDay = Math.Round((double)Day.Ticks / period.Ticks);
                return perDay >= 2 && Math.Abs(Day.Ticks - perDay * period.Ticks) <= tolerance.Ticks * perDay;
            }

            /// <summary>
            /// The offset is the circular median of the runs' local offsets, and each run's
            /// deviation is its circular distance from it.
            /// </summary>
            private bool CreateWallClock(List<LearnedRun> runs, TimeSpan period)
            {
                var offsets = runs.Select(r => OffsetOf(r.Start, period)).ToList();
                var offset = CircularMedian(offsets, period);
                var tolerance = LearningOptions.ToleranceFor(period);
                var record = new ExpectationRecord { CallerId = _pass.CallerId, CalleeId = _pass.CalleeId };
                Create(
                    new Draft(record) { Kind = CadenceKind.WallClock, Period = period, Offset = offset },
                    runs,
                    offsets.Select(o => CircularDistance(o, offset, period)).ToList(),
                    tolerance);
                return true;
            }

            /// <summary>
            /// Repeatedly seeds from the newest remaining run, takes every remaining run within
            /// tolerance of its offset as a cluster, and removes that cluster. Each step removes at
            /// least the seed, so the loop ends. A cluster becomes a cadence only if its unbroken
            /// streak of periods is long enough and current.
            /// </summary>
            private void DiscoverClusters(List<LearnedRun> runs, TimeSpan period)
            {
                var tolerance = LearningOptions.ToleranceFor(period);
                var remaining = runs.OrderBy(r => r.Start).ToList();
                while (remaining.Count >= _options.DiscoveryRuns)
                {
                    var seed = remaining[remaining.Count - 1];
                    var seedOffset = OffsetOf(seed.Start, period);
                    var cluster = remaining.Where(r => CircularDistance(OffsetOf(r.Start, period), seedOffset, period) <= tolerance).ToList();
                    remaining.RemoveAll(cluster.Contains);

                    var streak = Streak(cluster, period);
                    if (streak.Count >= _options.DiscoveryRuns && Current(streak[streak.Count - 1], period, true))
                    {
                        CreateWallClock(streak, period);
                    }
                }
            }

            /// <summary>
            /// Keeps the newest run in each day or week bucket, then walks back from the newest
            /// bucket while the buckets are consecutive: buckets 100, 99 and 97 give a streak of
            /// 100 and 99. The streak is returned oldest first.
            /// </summary>
            private List<LearnedRun> Streak(List<LearnedRun> cluster, TimeSpan period)
            {
                var buckets = cluster
                    .GroupBy(r => Bucket(r.Start, period))
                    .OrderByDescending(g => g.Key)
                    .Select(g => (Key: g.Key, Run: g.OrderByDescending(r => r.Start).First()))
                    .ToList();

                var streak = new List<LearnedRun>();
                long? expected = null;
                foreach (var (key, run) in buckets)
                {
                    if (expected.HasValue && key != expected.Value) { break; }
                    streak.Add(run);
                    expected = key - 1;
                }
                streak.Reverse();
                return streak;
            }

            /// <summary>
            /// Seeds a new draft as if its discovery runs were observed cycles: anchored at the
            /// first run, confirmed at the last, with jitter from the worst deviation. It may
            /// activate at once if the runs already meet the learning rules. IsNew makes ToRecord
            /// emit no id.
            /// </summary>
            private void Create(Draft draft, List<LearnedRun> runs, List<TimeSpan> deviations, TimeSpan tolerance)
            {
                var worst = deviations.Count == 0 ? TimeSpan.Zero : deviations.Max();
                draft.IsNew = true;
                draft.Status = ExpectationStatus.Learning;
                draft.AnchorAt = runs[0].Start;
                draft.FirstLearnedAt = runs[0].Start;
                draft.LastConfirmedAt = runs[runs.Count - 1].Start;
                draft.ObservedCycles = runs.Count;
                draft.ObservedMaxDeviation = worst;
                draft.Jitter = JitterFor(worst, tolerance);
                if (draft.Kind == CadenceKind.WallClock && draft.Period == Day)
                {
                    draft.WeekdaysObserved = runs.Aggregate(0, (bits, r) => bits | 1 << (int)Local(r.Start).DayOfWeek);
                }
                draft.Changes.Add(LearningChange.Learned);

                var qualified = draft.ObservedCycles >= _options.Rules.LearningCycles
                    && (!(draft.Kind == CadenceKind.WallClock && draft.Period == Day) || draft.WeekdaysObserved == AllWeekdays);
                if (qualified)
                {
                    draft.Status = ExpectationStatus.Active;
                    draft.Changes.Add(LearningChange.Activated);
                }
                _scheduled.Add(draft);
            }

            /// <summary>
            /// An interval draft explains every run; a wall-clock draft explains runs whose local
            /// offset is within tolerance of its own.
            /// </summary>
            private bool Explains(Draft d, LearnedRun run)
            {
                if (!d.Period.HasValue) { return false; }
                if (d.Kind == CadenceKind.Interval) { return true; }

                var period = d.Period.Value;
                var tolerance = LearningOptions.ToleranceFor(period);
                return CircularDistance(OffsetOf(run.Start, period), d.Offset ?? TimeSpan.Zero, period) <= tolerance;
            }

            /// <summary>
            /// Calls are deduplicated and sorted; a call less than RunGap after the current run's
            /// end extends that run. Example with a 1 min RunGap: 10:00:00, 10:00:30 and 10:02:00
            /// give runs 10:00:00 to 10:00:30 and 10:02:00.
            /// </summary>
            private List<LearnedRun> RunsOf(IEnumerable<DateTimeOffset> calls)
            {
                var runs = new List<LearnedRun>();
                foreach (var call in calls.Distinct().OrderBy(c => c))
                {
                    if (runs.Count > 0 && call - runs[runs.Count - 1].End < _options.RunGap)
                    {
                        runs[runs.Count - 1] = new LearnedRun(runs[runs.Count - 1].Start, call);
                    }
                    else
                    {
                        runs.Add(new LearnedRun(call, call));
                    }
                }
                return runs;
            }

            /// <summary>
            /// Like RunsOf but over whole runs; the merged end keeps the later of both ends, since
            /// an earlier run may end after the one joining it.
            /// </summary>
            private List<LearnedRun> MergeRuns(IEnumerable<LearnedRun> known, IEnumerable<LearnedRun> seen)
            {
                var merged = new List<LearnedRun>();
                foreach (var run in known.Concat(seen).OrderBy(r => r.Start).ThenBy(r => r.End))
                {
                    var last = merged.Count - 1;
                    if (last >= 0 && run.Start - merged[last].End < _options.RunGap)
                    {
                        merged[last] = new LearnedRun(merged[last].Start, run.End > merged[last].End ? run.End : merged[last].End);
                    }
                    else
                    {
                        merged.Add(run);
                    }
                }
                return merged;
            }

            /// <summary>
            /// Traffic is continuous if the latest run lasts at least ContinuousFraction of
            /// MaximumPeriod, or if the median run length exceeds the median start-to-start gap
            /// times that fraction; a single short run is not continuous.
            /// </summary>
            private bool IsContinuous(List<LearnedRun> runs)
            {
                if (runs.Count == 0) { return false; }

                var longRun = TimeSpan.FromTicks((long)(_options.MaximumPeriod.Ticks * _options.ContinuousFraction));
                if (runs[runs.Count - 1].Length >= longRun) { return true; }
                if (runs.Count < 2) { return false; }

                var typicalLength = Median(runs.Select(r => r.Length).ToList());
                var typicalGap = Median(Gaps(runs));
                return typicalLength.Ticks > typicalGap.Ticks * _options.ContinuousFraction;
            }

            /// <summary>
            /// Keeps runs ending within the history age plus weekly tolerance, at most
            /// RunsPerCluster of the newest per weekly half-hour slot, then the newest
            /// RecentRunsCap overall, returned oldest first.
            /// </summary>
            private IReadOnlyList<LearnedRun> Prune(List<LearnedRun> runs)
            {
                var oldest = _pass.AsOf - RecentRunsAge - LearningOptions.ToleranceFor(Week);
                return runs
                    .Where(r => r.End >= oldest)
                    .GroupBy(r => Slot(r.Start))
                    .SelectMany(g => g.OrderByDescending(r => r.Start).Take(_options.RunsPerCluster))
                    .OrderByDescending(r => r.Start)
                    .Take(_options.RecentRunsCap)
                    .OrderBy(r => r.Start)
                    .ToArray();
            }

            /// <summary>
            /// 48 half-hour slots per weekday give 336 slots; Tuesday 14:45 is 2 * 48 + 29 = 125.
            /// </summary>
            private int Slot(DateTimeOffset at)
            {
                var local = Local(at);
                return (int)local.DayOfWeek * 48 + (int)(local.TimeOfDay.TotalMinutes / 30);
            }

            private DateTime Local(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, _zone).DateTime;

            /// <summary>
            /// Daily and interval offsets are the local time of day; weekly offsets count from
            /// Monday, so Wednesday 09:00 is 2 days 9 h.
            /// </summary>
            private TimeSpan OffsetOf(DateTimeOffset at, TimeSpan period)
            {
                var local = Local(at);
                if (period != Week) { return local.TimeOfDay; }
                return TimeSpan.FromDays(((int)local.DayOfWeek + 6) % 7) + local.TimeOfDay;
            }

            /// <summary>
            /// Daily buckets are local day numbers; for weeks the day number is moved back to that
            /// week's Monday before dividing by 7, so all days of one Monday-to-Sunday week share a
            /// bucket and consecutive weeks differ by one.
            /// </summary>
            private long Bucket(DateTimeOffset at, TimeSpan period)
            {
                var date = Local(at).Date;
                var days = (long)(date - DateTime.MinValue.Date).TotalDays;
                if (period != Week) { return days; }
                return (days - ((int)date.DayOfWeek + 6) % 7) / 7;
            }

            /// <summary>
            /// Starts a day before the local date of from (and back to Monday for weekly) so the
            /// first occurrence after from is not skipped, then yields each day or week plus offset
            /// strictly after from, up to to; it is lazy.
            /// </summary>
            private IEnumerable<DateTimeOffset> Occurrences(Draft d, DateTimeOffset from, DateTimeOffset to)
            {
                var period = d.Period.Value;
                var offset = d.Offset ?? TimeSpan.Zero;
                var day = Local(from).Date.AddDays(-1);
                if (period == Week)
                {
                    day = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                }
                while (true)
                {
                    var occurrence = ToInstant(day + offset);
                    if (occurrence > to) { yield break; }
                    if (occurrence > from) { yield return occurrence; }
                    day = day.Add(period);
                }
            }

            /// <summary>
            /// The wall time is read in the pass's zone using that zone's offset at that wall time.
            /// </summary>
            private DateTimeOffset ToInstant(DateTime wall)
            {
                var unspecified = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
                return new DateTimeOffset(unspecified, _zone.GetUtcOffset(unspecified));
            }

            /// <summary>
            /// Finds the run start closest to target within the window; ties go to the earlier
            /// start, and null means none.
            /// </summary>
            private static LearnedRun Nearest(List<LearnedRun> runs, DateTimeOffset target, TimeSpan within) =>
                runs.Where(r => (r.Start - target).Duration() <= within)
                    .OrderBy(r => (r.Start - target).Duration())
                    .ThenBy(r => r.Start)
                    .FirstOrDefault();

            /// <summary>
            /// Jitter is 1.5 times the worst deviation, at least 1 min, capped at tolerance: 2 min
            /// gives 3 min, 20 s gives 1 min.
            /// </summary>
            private static TimeSpan JitterFor(TimeSpan worst, TimeSpan tolerance)
            {
                var jitter = TimeSpan.FromTicks((long)(worst.Ticks * 1.5));
                if (jitter < TimeSpan.FromMinutes(1)) { jitter = TimeSpan.FromMinutes(1); }
                return jitter > tolerance ? tolerance : jitter;
            }

            /// <summary>
            /// Start-to-start gaps, one fewer than there are runs.
            /// </summary>
            private static List<TimeSpan> Gaps(List<LearnedRun> runs) =>
                runs.Zip(runs.Skip(1), (a, b) => b.Start - a.Start).ToList();

            /// <summary>
            /// An even count averages the two middle values; an empty list gives zero.
            /// </summary>
            private static TimeSpan Median(List<TimeSpan> values)
            {
                if (values.Count == 0) { return TimeSpan.Zero; }
                var sorted = values.OrderBy(v => v).ToList();
                var middle = sorted.Count / 2;
                if (sorted.Count % 2 == 1) { return sorted[middle]; }
                return TimeSpan.FromTicks((sorted[middle - 1].Ticks + sorted[middle].Ticks) / 2);
            }

            /// <summary>
            /// Distance around the cycle: on a daily period, 23:50 and 00:10 are 20 min apart, not
            /// 23 h 40 min.
            /// </summary>
            private static TimeSpan CircularDistance(TimeSpan a, TimeSpan b, TimeSpan period)
            {
                var ticks = (a - b).Duration().Ticks % period.Ticks;
                return TimeSpan.FromTicks(Math.Min(ticks, period.Ticks - ticks));
            }

            /// <summary>
            /// If the offsets span more than half a period, those in the first half are moved up
            /// one period before taking the median. Example: 00:05, 00:10 and 23:50 become 24:05,
            /// 24:10 and 23:50, with median 24:05, which wraps to 00:05.
            /// </summary>
            private static TimeSpan CircularMedian(List<TimeSpan> offsets, TimeSpan period)
            {
                var sorted = offsets.OrderBy(o => o).ToList();
                if (sorted[sorted.Count - 1] - sorted[0] > TimeSpan.FromTicks(period.Ticks / 2))
                {
                    sorted = sorted.Select(o => o.Ticks < period.Ticks / 2 ? o + period : o).ToList();
                }
                return TimeSpan.FromTicks(Median(sorted).Ticks % period.Ticks);
            }

            private static DateTimeOffset Later(DateTimeOffset? a, DateTimeOffset b) =>
                a.HasValue && b <= a.Value ? a.Value : b;

            private static DateTimeOffset Earlier(DateTimeOffset a, DateTimeOffset b) =>
                a < b ? a : b;

            /// <summary>
            /// Moves the cursor by whole periods while staying at least one period short of the
            /// limit. Example: cursor 00:00, limit 05:30, 1 h period gives 5 - 1 = 4 periods, so
            /// 04:00.
            /// </summary>
            private static DateTimeOffset Skip(DateTimeOffset cursor, DateTimeOffset limit, TimeSpan period)
            {
                if (limit <= cursor + period) { return cursor; }
                var whole = (limit - cursor).Ticks / period.Ticks - 1;
                if (whole <= 0) { return cursor; }
                return cursor + TimeSpan.FromTicks(whole * period.Ticks);
            }
        }

        /// <summary>
        /// A mutable working copy of one record; Original is kept for duplicate results and for the
        /// fields ToRecord passes through unchanged.
        /// </summary>
        private sealed class Draft
        {
            public Draft(ExpectationRecord r)
            {
                Original = r;
                ExpectationId = r.ExpectationId;
                CallerId = r.CallerId;
                CalleeId = r.CalleeId;
                // A copy, so Rekey never changes the loaded record's history.
                CalleeHistory = r.CalleeHistory.ToList();
                Status = r.Status;
                Kind = r.Kind;
                Period = r.Period;
                Offset = r.Offset;
                Jitter = r.Jitter;
                ObservedMaxDeviation = r.ObservedMaxDeviation;
                AnchorAt = r.AnchorAt;
                ObservedCycles = r.ObservedCycles;
                FailedWindows = r.FailedWindows;
                ConsecutiveShifts = r.ConsecutiveShifts;
                WeekdaysObserved = r.WeekdaysObserved;
                LastPassAt = r.LastPassAt;
                SkippedPasses = r.SkippedPasses;
                FirstLearnedAt = r.FirstLearnedAt;
                LastConfirmedAt = r.LastConfirmedAt;
                RelearnedAt = r.RelearnedAt;
                RecentRuns = r.RecentRuns;
                Continuous = r.Continuous;
            }

            public List<LearningChange> Changes { get; } = new List<LearningChange>();
            public List<CycleJudgement> Cycles { get; } = new List<CycleJudgement>();

            public ExpectationRecord Original { get; }
            public bool IsNew { get; set; }
            public bool IsDiscovery => !Kind.HasValue;

            /// <summary>
            /// Kind, then period and offset ticks padded to 20 digits so ordinal order follows the
            /// numbers, then the id; missing values format as empty.
            /// </summary>
            public string SortKey => string.Format(
                "{0}|{1:D20}|{2:D20}|{3}",
                (int?)Kind,
                Period?.Ticks,
                Offset?.Ticks,
                ExpectationId);

            public string ExpectationId { get; }
            public string CallerId { get; }
            public string CalleeId { get; set; }
            public List<string> CalleeHistory { get; }
            public ExpectationStatus Status { get; set; }
            public CadenceKind? Kind { get; set; }
            public TimeSpan? Period { get; set; }
            public TimeSpan? Offset { get; set; }
            public TimeSpan? Jitter { get; set; }
            public TimeSpan ObservedMaxDeviation { get; set; }
            public DateTimeOffset? AnchorAt { get; set; }
            public int ObservedCycles { get; set; }
            public int FailedWindows { get; set; }
            public int ConsecutiveShifts { get; set; }
            public int WeekdaysObserved { get; set; }
            public DateTimeOffset? LastPassAt { get; set; }
            public int SkippedPasses { get; set; }
            public DateTimeOffset? FirstLearnedAt { get; set; }
            public DateTimeOffset? LastConfirmedAt { get; set; }
            public DateTimeOffset? RelearnedAt { get; set; }
            public IReadOnlyList<LearnedRun> RecentRuns { get; set; }
            public bool Continuous { get; set; }

            /// <summary>
            /// New drafts get no id; recent runs and the continuous flag are written only on the
            /// discovery row. The miss and suspension fields come straight from the loaded record,
            /// since this fold never changes them.
            /// </summary>
            public ExpectationRecord ToRecord()
            {
                var record = new ExpectationRecord
                {
                    ExpectationId = IsNew ? null : ExpectationId,
                    CallerId = CallerId,
                    CalleeId = CalleeId,
                    CalleeHistory = CalleeHistory.ToArray(),
                    Status = Status,
                    Kind = Kind,
                    Period = Period,
                    Offset = Offset,
                    Jitter = Jitter,
                    ObservedMaxDeviation = ObservedMaxDeviation,
                    AnchorAt = AnchorAt,
                    ObservedCycles = ObservedCycles,
                    FailedWindows = FailedWindows,
                    ConsecutiveShifts = ConsecutiveShifts,
                    WeekdaysObserved = WeekdaysObserved,
                    LastPassAt = LastPassAt,
                    SkippedPasses = SkippedPasses,
                    FirstLearnedAt = FirstLearnedAt,
                    LastConfirmedAt = LastConfirmedAt,
                    RelearnedAt = RelearnedAt,
                    RecentRuns = IsDiscovery ? RecentRuns : Array.Empty<LearnedRun>(),
                    Continuous = IsDiscovery && Continuous,
                    ConsecutiveMisses = Original.ConsecutiveMisses,
                    LastMissedOccurrence = Original.LastMissedOccurrence,
                    SuspendedUntil = Original.SuspendedUntil,
                };
                return record;
            }
        }
    }
}
