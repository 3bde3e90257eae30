using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IF.AI.Assistant.Abstractions.Context;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts.Checks
{
    /// <summary>
    /// Runs Tessa's question set (StreamingAssets/TessaChecks/tessa-checks.json) through her
    /// chat pipeline and writes a Markdown report. Stand on a service platform, type
    /// `tessa-check`, and you have an answer sheet. `tessa-check x5` asks each question 5 times.
    /// </summary>
    public sealed partial class TessaCheckRunner
    {
        public const string CommandName = "tessa-check";
        public const string CommandDescription = "Ask Tessa her question set and write a report. Stand on a service platform first. Optional: check ids or categories to run only those; x1 (or x5) for the runs per check.";
        public const string LaunchFlag = "--tessa-check";

        /// <summary>
        /// Matched against each active ontological provider's Key by exact string equality.
        /// </summary>
        internal const string ServicePlatformKey = "service:facility";
        internal const string ChecksFolder = "TessaChecks";
        internal const string ChecksFile = "tessa-checks.json";

        /// <summary>Error recorded when Tessa's turn ends without a reply.</summary>
        internal const string NoReplyError = "Tessa stopped without writing a reply";

        /// <summary>How many times a turn is retried after a rate-limit reply.</summary>
        internal const int MaxThrottleRetries = 3;

        /// <summary>Prefix of pipeline errors caused by a rate limit.</summary>
        internal const string ThrottledPrefix = "rate limited, not a Tessa failure: ";

        /// <summary>How long to sleep after a rate-limit reply before sending the next turn.</summary>
        internal static readonly TimeSpan ThrottleCooldown = TimeSpan.FromSeconds(60);

        private static readonly TimeSpan TurnTimeout = TimeSpan.FromMinutes(4);
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(30);

        /// <summary>How long a turn that ended without a reply is given to report its error.</summary>
        internal static readonly TimeSpan NoReplyGrace = TimeSpan.FromSeconds(3);

        /// <summary>Breathing room between turns, taken from <see cref="TessaCheckPace"/>.</summary>
        internal static readonly TimeSpan PauseBetweenRuns = TessaCheckPace.NormalPause;

        private readonly AssistantController _controller;
        private readonly Func<ContextApplicatorControl> _applicator;
        private readonly SkillRouteCapture _capture;
        /// <summary>
        /// Guards _calls and _turn, because the controller's tool events may arrive off the
        /// coroutine.
        /// </summary>
        private readonly object _gate = new object();
        private bool _running;
        private TessaCheckPace _pace;

        // The tool calls of the turn in flight, captured from the controller's tool events.
        private int _turn;
        /// <summary>
        /// Null between runs, so tool events that arrive outside a turn are dropped rather than
        /// recorded.
        /// </summary>
        private List<TessaToolCall> _calls;

        /// <summary>
        /// Route captures by the logger factory they were added to, so each factory gets a
        /// single capture provider however many runners are created.
        /// </summary>
        private static readonly Dictionary<ILoggerFactory, SkillRouteCapture> Captures
            = new Dictionary<ILoggerFactory, SkillRouteCapture>();

        /// <summary>
        /// True in the editor or on a development build; otherwise only when --tessa-check is
        /// among the launch arguments.
        /// </summary>
        public static bool IsAvailable(bool isEditor, bool isDevelopmentBuild, IEnumerable<string> launchArgs)
        {
            // Launch arguments are ignored in the editor and in development builds.
            if (isEditor || isDevelopmentBuild) { return true; }
            // A null argument list means unavailable. The flag must match exactly and is
            // case-sensitive.
            return launchArgs != null
                && launchArgs.Any(a => string.Equals(a, LaunchFlag, StringComparison.Ordinal));
        }

        /// <param name="controller">The scene's chat controller.</param>
        /// <param name="applicator">Unity service lookup or a test double.</param>
        public TessaCheckRunner(AssistantController controller, Func<ContextApplicatorControl> applicator, ILoggerFactory loggers)
        {
            // Uses Unity's overloaded truth test, so a destroyed controller is rejected as well as
            // a null one.
            if (!controller) { throw new ArgumentNullException(nameof(controller)); }
            _controller = controller;
            _applicator = applicator ?? throw new ArgumentNullException(nameof(applicator));
            if (loggers == null) { throw new ArgumentNullException(nameof(loggers)); }
            // Locked so that two runners built at once on the same factory cannot each add a
            // provider.
            lock (Captures)
            {
                if (!Captures.TryGetValue(loggers, out _capture))
                {
                    _capture = new SkillRouteCapture();
                    loggers.AddProvider(_capture);
                    Captures[loggers] = _capture;
                }
            }
        }

        public static string ChecksPath => Path.Combine(Application.streamingAssetsPath, ChecksFolder, ChecksFile);
        public static string ReportFolder => Path.Combine(Application.persistentDataPath, "tessa-checks");

        /// <summary>
        /// Console entry point. Arguments narrow the run: any token that is not a number is a
        /// check id or a category and keeps matching checks (so "tessa-check service-turnover"
        /// or "tessa-check agent" works); a token like "x5" sets the runs per check.
        /// </summary>
        public string Run(string[] args)
        {
            // Not locked. This relies on console commands and the coroutine both running on
            // Unity's main thread.
            if (_running) { return "Tessa checks are already running."; }
            TessaCheckSet checks;
            try
            {
                checks = TessaCheckSet.Parse(File.ReadAllText(ChecksPath));
            }
            catch (Exception e)
            {
                return "Could not read the Tessa checks at " + ChecksPath + ": " + e.Message;
            }

            // Blank tokens are dropped, so an empty argument never filters the checks down to
            // none.
            var wanted = (args ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            // A file default below 1 is raised to 1, and any xN token replaces it. The last valid
            // token wins.
            var repeat = Math.Max(1, checks.Defaults.Repeat);
            // Iterates over a copy because matching tokens are removed from wanted inside the
            // loop.
            foreach (var token in wanted.ToList())
            {
                var n = RepeatToken(token);
                if (n.HasValue) { repeat = n.Value; wanted.Remove(token); }
            }
            // With no filter tokens the whole set runs. Otherwise a check is kept when its id or
            // its category matches any token, ignoring case.
            var chosen = wanted.Count == 0
                ? checks.Checks
                : checks.Checks.Where(c => wanted.Contains(c.Id, StringComparer.OrdinalIgnoreCase)
                                          || wanted.Contains(c.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)).ToList();
            if (chosen.Count == 0)
            {
                return "No Tessa check has the id or category " + string.Join(", ", wanted) + ".";
            }

            // Read only for the message here. Each run records its own service.
            var service = ServiceUnderUser();
            // Set before the coroutine starts, and cleared only in RunAll's finally block.
            _running = true;
            _controller.StartCoroutine(RunAll(checks, chosen, repeat));
            return "Running " + chosen.Count + " Tessa checks"
                   + (repeat > 1 ? ", " + repeat + " times each" : "")
                   + (service == null
                        ? " (not on a service platform, so the 'this service' checks will be skipped)"
                        : " on " + service)
                   + ". Don't type in the chat until the report arrives. Deny any approval prompt.";
        }

        /// <summary>Reads an 'x5' / 'x3' repeat token (1 to 10), or null.</summary>
        internal static int? RepeatToken(string token)
        {
            // The prefix check accepts either case, so "X5" works like "x5". "x" alone is too
            // short and falls through as a filter token.
            if (string.IsNullOrEmpty(token) || token.Length < 2 || (token[0] != 'x' && token[0] != 'X'))
            {
                return null;
            }
            // Values outside 1 to 10, or non-numbers such as "xyz", return null. The token then
            // stays in wanted as an id or category filter.
            return int.TryParse(token.Substring(1), out var n) && n >= 1 && n <= 10 ? n : (int?)null;
        }

        private IEnumerator RunAll(TessaCheckSet set, List<TessaCheck> checks, int repeat)
        {
            var startedUtc = DateTime.UtcNow;
            var results = new List<TessaCheckResult>();
            // The total planned turns, for example 4 checks at x5 gives 20.
            _pace = new TessaCheckPace(checks.Count * repeat);
            // Subscribed only for the life of the run. The finally block unsubscribes even if the
            // coroutine throws part-way.
            _controller.ToolCallStarted += OnToolStarted;
            _controller.ToolCallFinished += OnToolFinished;
            try
            {
                for (var i = 0; i < checks.Count && !_pace.Stopped; i++)
                {
                    var check = checks[i];
                    for (var run = 1; run <= repeat; run++)
                    {
                        // No pause before the very first turn. Every later turn, including the
                        // first run of the next check, waits for the pace.
                        if (results.Count > 0)
                        {
                            yield return new WaitForSecondsRealtime((float)_pace.PauseBeforeNextRun.TotalSeconds);
                        }
                        _controller.PostNotice("Tessa check " + (i + 1) + " of " + checks.Count + ": " + check.Id
                                               + (repeat > 1 ? ", run " + run + " of " + repeat : ""));

                        var record = new TessaCheckRecord();
                        yield return RunOne(check, record);

                        var result = TessaCheckScorer.Score(check, record, set.Defaults);
                        result.Run = run;
                        results.Add(result);

                        // Stops repeating this check when the pace reports it stopped, or when the
                        // check was skipped. A skipped check would skip again on every repeat.
                        if (_pace.OnRunEnded(record.Error) || result.Outcome == TessaCheckOutcome.Skipped)
                        {
                            break;
                        }
                    }
                }
                // Ends by starting a fresh chat session, so the last check's conversation does not
                // carry over.
                yield return NewSession(null);
            }
            finally
            {
                _controller.ToolCallStarted -= OnToolStarted;
                _controller.ToolCallFinished -= OnToolFinished;
                // Stops route capture. The provider stays registered with the factory for later
                // runners.
                _capture.Stop();
                _running = false;
            }

            // The report is written after the finally block, so _running is already false and a
            // new run could begin during the write.
            var note = _pace?.StoppedNotice(results.Count) ?? string.Empty;
            string report;
            try
            {
                // A failure to write the report is turned into the notice text, so the summary is
                // still posted.
                report = Write(results, set, startedUtc, note);
            }
            catch (Exception e)
            {
                report = "(the report could not be written: " + e.Message + ")";
            }

            var summary = TessaCheckReport.Summary(results)
                          + (note.Length > 0 ? " " + note : string.Empty);
            Debug.Log("[TessaCheck] " + summary + " Report: " + report);
            _controller.PostNotice(summary + " Report: " + report);
        }

        /// <summary>True when the error says Tessa had not finished starting up.</summary>
        internal static bool IsColdStart(string error)
            => error != null && (error.IndexOf("did not finish starting up", StringComparison.OrdinalIgnoreCase) >= 0
                                 || error.IndexOf("did not answer. It was tried", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// True when a rate limit, rather than Tessa or the question, cut the turn short.
        /// </summary>
        internal static bool IsThrottled(string error)
        {
            // Matches on text, so any error mentioning 429 or Too Many Requests counts. The check
            // ignores case.
            return error != null
                   && (error.IndexOf("replied 429", StringComparison.OrdinalIgnoreCase) >= 0
                       || error.IndexOf("Too Many Requests", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Retry cadence for a cut-short turn: a rate limit waits out the cooldown and is
        /// bounded to <see cref="MaxThrottleRetries"/> retries, a cold start gets one immediate
        /// retry, anything else is a verdict.
        /// </summary>
        internal static TimeSpan? BackendRetryDelay(string error, int retriesSoFar)
        {
            if (IsThrottled(error))
            {
                // With MaxThrottleRetries at 3, a turn is sent at most 4 times, with 60 s before
                // each retry.
                return retriesSoFar < MaxThrottleRetries ? ThrottleCooldown : (TimeSpan?)null;
            }
            if (IsColdStart(error))
            {
                // A cold start gets exactly one retry with no wait. A second cold start is final.
                return retriesSoFar < 1 ? TimeSpan.Zero : (TimeSpan?)null;
            }
            return null;
        }

        private void OnToolStarted(string name, string arguments)
        {
            lock (_gate)
            {
                _calls?.Add(new TessaToolCall { Turn = _turn, Name = name, Arguments = arguments });
            }
        }

        private void OnToolFinished(string name, string result)
        {
            lock (_gate)
            {
                // Pairs the finish with the newest open call of the same name, so nested or
                // overlapping calls of one tool close last-in, first-out.
                var call = _calls?.LastOrDefault(c => c.Name == name && c.Result == null);
                // A null result becomes empty, so the call still counts as finished and later
                // finishes will not pair with it.
                if (call != null) { call.Result = result ?? string.Empty; }
            }
        }

        /// <summary>
        /// The service the user is standing on, or null anywhere outside a service platform.
        /// </summary>
        private string ServiceUnderUser()
        {
            var applicator = _applicator();
            if (applicator == null) { return null; }
            var platform = applicator.GetActiveProviders(ContextCategory.OntologicalContext)
                .FirstOrDefault(p => p.Key == ServicePlatformKey);
            // The provider's friendly name is trimmed down to the bare service part.
            return platform == null ? null : ServiceName(platform.FriendlyName);
        }

        /// <summary>
        /// The service part of a platform service context's friendly name (the text after the
        /// last ':'), or null when there is none.
        /// </summary>
        internal static string ServiceName(string friendlyName)
        {
            if (string.IsNullOrWhiteSpace(friendlyName)) { return null; }
            var name = friendlyName.Trim();
            var colon = name.LastIndexOf(':');
            // For example "Platform: Billing" gives "Billing".
            if (colon >= 0) { name = name.Substring(colon + 1).Trim(); }
            // A name that is only the word "Service", or nothing after the colon, means no
            // particular service is known.
            return name.Length == 0 || name == "Service" ? null : name;
        }

        private static string Write(
            List<TessaCheckResult> results, TessaCheckSet set, DateTime startedUtc, string note = null)
        {
            Directory.CreateDirectory(ReportFolder);
            // The stem is to the second in UTC, so two runs started within the same second write
            // to the same files.
            var stem = Path.Combine(ReportFolder, startedUtc.ToString("yyyyMMdd-HHmmss"));

            var environment = new Dictionary<string, string>
            {
                ["App version"] = Application.version,
                ["Unity"] = Application.unityVersion,
                ["Running in"] = Application.isEditor ? "Editor" : "Player",
                ["IF.AI.Assistant"] = typeof(IF.AI.Assistant.Core.Assistant).Assembly
                                         .GetName().Version?.ToString(),
                ["Check set version"] = set.Version.ToString(),
                ["Runs per check"] = results.Count == 0 ? "0" : results.Max(r => r.Run).ToString(),
                ["Service under user"] = results.Select(r => r.Record.Service).FirstOrDefault(s => s != null) ?? "(none)",
            };

            File.WriteAllText(stem + ".md", TessaCheckReport.ToMarkdown(results, environment, startedUtc, note));

            // The raw records too, as JSON.
            File.WriteAllText(stem + ".json", JsonConvert.SerializeObject(new
            {
                startedUtc,
                environment,
                results = results.Select(r => new
                {
                    check = r.Check.Id,
                    r.Run,
                    outcome = r.Outcome.ToString(),
                    r.Reasons,
                    r.Record
                })
            }, Formatting.Indented));

            // Only the Markdown path is returned. The JSON file sits beside it with the same stem.
            return stem + ".md";
        }
    }
}
