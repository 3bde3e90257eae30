/*
 * Fires the held diagram between one and five times in a single call. It refuses when no diagram
 * is held, then clamps the run count and the pause. Next it gets a shoebox id from the context,
 * which posts to /shoebox the first time. It then posts /run once per repetition and records each
 * completed post on the session. Only the last reply is summarised, because each pass overwrites
 * the one before. An exception from any post or pause ends the loop and becomes a failed result;
 * runs that were already recorded stay recorded.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using Newtonsoft.Json.Linq;

namespace IF.Shoebox
{
    /// <summary>
    /// Fires the diagram already held in the conversation, optionally several times with a pause
    /// between them.
    /// </summary>
    [Description("Use this to fire the Shoebox diagram already loaded in this conversation. Returns what the last run reported.")]
    public sealed class RunShoeboxTool : ToolBase<RunShoeboxParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        /// <summary>
        /// Hard ceiling on runs per call.
        /// </summary>
        public const int MaxTimes = 5;

        /// <summary>
        /// Ceiling on the total pause across one call, so the call stays short.
        /// </summary>
        public const int MaxTotalDelaySeconds = 8;

        private readonly ShoeboxToolContext _context;
        /// <summary>
        /// Any pause is awaited through this delegate, so the waiting can be replaced by passing a
        /// delegate to the constructor.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> _delay;

        public RunShoeboxTool(ShoeboxToolContext context, Func<int, CancellationToken, Task> delay = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // By default this is Task.Delay with the call's token, so cancelling during a pause
            // throws, and the catch below turns that into a failure.
            _delay = delay ?? ((seconds, ct) => Task.Delay(TimeSpan.FromSeconds(seconds), ct));
        }

        public override string Name => "RunShoebox";

        public override string Description =>
            "Fires the Shoebox diagram already loaded in this conversation, so you do not need to send it again. " +
            "Optionally several times with a delay between them, which is how you watch a " +
            "'broken on #3' replica fail exactly once. Up to 5 runs; more is rate limited.";

        public override async Task<ToolResult> ExecuteAsync(RunShoeboxParameters parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!_context.Session.HasDiagram)
            {
                return ToolResult.Failure(
                    "No diagram is loaded in this conversation. Use MakeShoebox with the diagram first.");
            }

            // Null parameters or a null Times give 1 run, 0 or a negative value gives 1, and 9
            // gives 5.
            var times = Clamp(parameters?.Times ?? 1, 1, MaxTimes);

            // The pause between runs is spread so that all gaps together stay within
            // MaxTotalDelaySeconds; when that shortens what was asked for, the reply says so.
            var pauseBetween = Clamp(parameters?.DelaySeconds ?? 0, 0, MaxTotalDelaySeconds);
            // Pauses fall only between runs, so n runs have n-1 gaps.
            var gaps = times - 1;
            // Integer division spreads the total across the gaps. Example: 5 runs with 4s asked
            // gives 4 gaps and 8/4 = 2, so each pause is min(4, 2) = 2s. Example: 3 runs with 3s
            // asked gives 8/2 = 4, so each pause is min(3, 4) = 3s.
            var delay = gaps > 0 ? Math.Min(pauseBetween, MaxTotalDelaySeconds / gaps) : 0;
            // This compares against the raw request, so asking for 20s between 2 runs uses 8s and
            // still counts as paced.
            var paced = gaps > 0 && delay < (parameters?.DelaySeconds ?? 0);

            try
            {
                // Fetched once before the loop, so every run in this call posts under the same
                // shoebox id.
                var shoeboxId = await _context.EnsureShoeboxIdAsync(cancellationToken).ConfigureAwait(false);

                var summary = string.Empty;
                for (var i = 0; i < times; i++)
                {
                    // No pause comes before the first run.
                    if (i > 0 && delay > 0)
                        await _delay(delay, cancellationToken).ConfigureAwait(false);

                    // RunCount is read again on each pass, after the previous pass's RecordRun.
                    var request = new JObject
                    {
                        ["diagram"] = _context.Session.Diagram,
                        ["runIndex"] = _context.Session.RunCount + 1
                    }.ToString();

                    summary = await _context
                        .PostAsync("/run?shoeboxId=" + shoeboxId, request, cancellationToken)
                        .ConfigureAwait(false);
                    // Recorded only once the post has returned without throwing.
                    _context.Session.RecordRun();
                }

                var header = times == 1 ? "Fired once" : "Fired " + times + " times";
                // The note is added only when the pause used was shorter than the pause asked for.
                var note = paced
                    ? " Asked for " + parameters?.DelaySeconds + "s between runs; used " + delay + "s, because a " +
                      "tool call cannot outlive the turn. Longer pacing is not something this build can do."
                    : string.Empty;

                // SummariseRun turns the last reply into text such as "run 3: 12 span(s), 0
                // error(s), 40 ms."; missing fields read as 0.
                return ToolResult.Success(header + ". Last run: " + ShoeboxToolContext.SummariseRun(summary) + note);
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Fired the Shoebox" : "Failed to fire the Shoebox",
                Category = ActionCategory.External,
                Success = result.IsSuccess
            };
        }

        /// <summary>
        /// The lower bound is checked first, so a min greater than max would return min.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
