using System;
using System.Linq;

namespace IF.Unity.Assistant.Scripts.Checks
{
    /// <summary>
    /// Paces a batch of checks against the assistant service. After a refusal
    /// the later runs wait longer. Once a run ends rate limited, the rest of
    /// the batch is stopped, so those runs are not recorded as errors.
    /// </summary>
    public sealed class TessaCheckPace
    {
        /// <summary>Pause between ordinary runs.</summary>
        public static readonly TimeSpan NormalPause = TimeSpan.FromSeconds(5);

        /// <summary>Pause used once there has been at least one refusal.</summary>
        public static readonly TimeSpan SlowPause = TimeSpan.FromSeconds(30);

        /// <summary>App.Http's chat allowance per minute, quoted in the stop notice.</summary>
        public const int ChatRequestsPerMinute = 30;

        private readonly int _planned;

        /// <param name="planned">Runs the corpus started with, for the number in the stop notice.</param>
        public TessaCheckPace(int planned)
        {
            // A negative plan is held as zero, so the notice never quotes a negative total.
            _planned = Math.Max(0, planned);
        }

        /// <summary>Rate limited runs seen so far.</summary>
        public int Refusals { get; private set; }

        /// <summary>True once a run ended rate limited, so the rest are stopped rather than recorded as errors.</summary>
        public bool Stopped { get; private set; }

        /// <summary>
        /// How long to wait before spending the next run. After the first refusal
        /// everything is metered at the slow rate.
        /// </summary>
        public TimeSpan PauseBeforeNextRun => Refusals > 0 ? SlowPause : NormalPause;

        /// <summary>Records a refusal that is about to be retried, so later runs are metered at the slow rate.</summary>
        public void OnRefusedAndRetrying()
        {
            // Only the count matters to the pause: one refusal or many both give SlowPause.
            Refusals++;
        }

        /// <summary>
        /// Reads the ended run's verdict and returns whether the corpus should
        /// stop. A rate limit is read off the run's recorded error.
        /// </summary>
        /// <param name="recordError">The error the run recorded, or null.</param>
        /// <returns>True when the corpus should stop.</returns>
        public bool OnRunEnded(string recordError)
        {
            // The match is an exact, case-sensitive substring of the recorded error, so rewording
            // that error text elsewhere stops the corpus from ever halting here.
            if (!Stopped && recordError != null
                && recordError.IndexOf("rate limited, not a Tessa failure: ", StringComparison.Ordinal) >= 0)
            {
                // Stopped only ever goes from false to true; later runs, rate limited or not,
                // leave it set.
                Stopped = true;
            }

            return Stopped;
        }

        /// <summary>
        /// The log's and the summary's account of a corpus that stopped early, or
        /// an empty string when it ran to the end.
        /// </summary>
        /// <param name="runsDone">Runs that ended.</param>
        /// <returns>A line of prose.</returns>
        public string StoppedNotice(int runsDone)
        {
            if (!Stopped)
            {
                // Callers can append this unconditionally; an empty string means the corpus ran to
                // the end.
                return string.Empty;
            }

            // Clamped so a runsDone above the plan or below zero cannot give a negative skipped
            // count; with 10 planned and 12 done it reports 10 done, 0 skipped.
            var done = Math.Max(0, Math.Min(runsDone, _planned));
            var skipped = _planned - done;

            return "Tessa checks stopped early: the assistant service kept refusing with 429 "
                + "(App.Http allows "
                + $"{ChatRequestsPerMinute} chat requests a minute, and a spent allowance answers 429 too). "
                + $"{done} of {_planned} runs done; {skipped} not run, which is not a Tessa failure. "
                + "Wait a few minutes, then run only the checks that are left.";
        }
    }
}
