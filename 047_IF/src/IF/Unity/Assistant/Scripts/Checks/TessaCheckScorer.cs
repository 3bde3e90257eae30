/*
 * Judges one recorded run of a check. Score skips checks that need a service when none was
 * recorded, then gathers failure reasons from the turn error, the route taken, the tools called
 * and the last answer, and passes only when no reason was added. JudgeRoute, JudgeTools and
 * JudgeAnswer each add to the same reasons list rather than returning a verdict, so their call
 * order only sets the order of reasons in the report. The helpers strip tool-name prefixes, count
 * words and match service names loosely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IF.Unity.Assistant.Scripts.Checks
{
    /// <summary>
    /// Scores one <see cref="TessaCheckRecord"/> against its <see cref="TessaCheck"/>. Each
    /// reason says what the answer was supposed to be.
    /// </summary>
    public static class TessaCheckScorer
    {
        /// <summary>
        /// Outcome comes only from the reasons list: any reason, including a turn error alone,
        /// makes the result Failed. Null defaults fall back to a new TessaCheckDefaults.
        /// </summary>
        public static TessaCheckResult Score(TessaCheck check, TessaCheckRecord record, TessaCheckDefaults defaults)
        {
            if (check == null) { throw new ArgumentNullException(nameof(check)); }
            if (record == null) { throw new ArgumentNullException(nameof(record)); }
            defaults = defaults ?? new TessaCheckDefaults();

            var result = new TessaCheckResult { Check = check, Record = record };

            // Skipped returns before any judging, so a skipped result carries just this one
            // reason; RunAll also stops repeating a check once it is skipped.
            if (check.NeedsService && string.IsNullOrWhiteSpace(record.Service))
            {
                result.Outcome = TessaCheckOutcome.Skipped;
                result.Reasons.Add("Not standing on a service platform, so \"this service\" means nothing.");
                return result;
            }

            var reasons = result.Reasons;
            // Only the last answer is judged; earlier answers in a multi-turn record are ignored.
            var answer = record.Answers.Count > 0 ? record.Answers[record.Answers.Count - 1] : null;

            if (!string.IsNullOrEmpty(record.Error))
            {
                reasons.Add("A turn did not complete: " + record.Error);
            }

            JudgeRoute(check, record, reasons);
            JudgeTools(check, record, reasons);

            if (answer == null)
            {
                // When the turn error already explains the missing answer, no second reason is
                // added.
                if (string.IsNullOrEmpty(record.Error)) { reasons.Add("There was no answer."); }
            }
            else
            {
                JudgeAnswer(check, record, answer, defaults, reasons);
            }

            result.Outcome = reasons.Count == 0 ? TessaCheckOutcome.Passed : TessaCheckOutcome.Failed;
            return result;
        }

        private static void JudgeRoute(TessaCheck check, TessaCheckRecord record, List<string> reasons)
        {
            // A null Route is treated as "never": every skill route recorded on any turn adds one
            // reason.
            var route = check.Route ?? "never";

            if (route == "never")
            {
                foreach (var taken in record.Routes)
                {
                    reasons.Add($"Turn {taken.Turn} was taken by a skill ({Describe(taken)}), not Tessa.");
                }
                return;
            }

            // "agent:x" passes only when agent x took the last turn sent; the last turn's number
            // is taken as TurnsSent.Count, so with three turns sent, a route with Turn 3 and a
            // matching AgentId (case ignored) is needed. Any other Route value adds no reason.
            if (route.StartsWith("agent:", StringComparison.Ordinal))
            {
                var agent = route.Substring("agent:".Length);
                var lastTurn = record.TurnsSent.Count;
                var taken = record.Routes.Any(r => r.Turn == lastTurn
                                                   && string.Equals(r.AgentId, agent, StringComparison.OrdinalIgnoreCase));
                if (!taken)
                {
                    reasons.Add($"{agent} was asked for by name and did not take the turn.");
                }
            }
        }

        private static void JudgeTools(TessaCheck check, TessaCheckRecord record, List<string> reasons)
        {
            // Names are stripped by ToolName so a reported "Tools-search" matches "search" in the
            // check set.
            var used = record.ToolCalls.Select(c => ToolName(c.Name)).ToList();

            // One used tool from AnyOfTools is enough; names compare case-sensitively.
            if (check.AnyOfTools != null && check.AnyOfTools.Count > 0
                && !used.Any(n => check.AnyOfTools.Contains(n, StringComparer.Ordinal)))
            {
                reasons.Add("Called none of " + string.Join(", ", check.AnyOfTools)
                            + (used.Count == 0 ? "; called no tool at all." : "; called " + Distinct(used) + "."));
            }

            if (check.NoneOfTools != null)
            {
                foreach (var forbidden in check.NoneOfTools)
                {
                    // Each forbidden tool gives at most one reason, with its count, e.g. two calls
                    // give "Called X 2 times".
                    var count = used.Count(n => string.Equals(n, forbidden, StringComparison.Ordinal));
                    if (count > 0)
                    {
                        reasons.Add("Called " + forbidden + (count > 1 ? $" {count} times" : string.Empty)
                                    + ", which this question must never use.");
                    }
                }
            }

            // At least one call to the named tool must mention the service in its arguments;
            // having no call to that tool at all gives a different reason.
            if (!string.IsNullOrWhiteSpace(check.ToolArgsNameService))
            {
                var calls = record.ToolCalls.Where(c => ToolName(c.Name) == check.ToolArgsNameService).ToList();
                if (calls.Count > 0)
                {
                    if (!calls.Any(c => MentionsService(c.Arguments, record.Service)))
                    {
                        reasons.Add("Called " + check.ToolArgsNameService + ", but not for " + record.Service + ".");
                    }
                }
                else
                {
                    reasons.Add("Never called " + check.ToolArgsNameService + " for " + record.Service + ".");
                }
            }
        }

        private static void JudgeAnswer(
            TessaCheck check,
            TessaCheckRecord record,
            string answer,
            TessaCheckDefaults defaults,
            List<string> reasons)
        {
            if (check.NameService && !MentionsService(answer, record.Service))
            {
                reasons.Add("The answer never names " + record.Service + ".");
            }

            if (check.NeverAskWhich)
            {
                // The answer is lowercased and searched for each phrase as a substring; the first
                // phrase in AskingWhich that is found gets quoted.
                var lower = answer.ToLowerInvariant();
                var phrase = AskingWhich.FirstOrDefault(p => lower.Contains(p));
                if (phrase != null)
                {
                    reasons.Add("The answer asks which service (\"" + phrase + "\"), though the user is standing on it.");
                }
            }

            // The check's MaxWords overrides the default; zero or below turns the limit off.
            var max = check.MaxWords ?? defaults.MaxWords;
            if (max > 0)
            {
                var words = CountWords(answer);
                if (words > max)
                {
                    reasons.Add($"The answer is {words} words; at most {max}.");
                }
            }

            // The check's NoLists overrides the default when set.
            var noLists = check.NoLists ?? defaults.NoLists;
            if (noLists && ListLine.IsMatch(answer))
            {
                reasons.Add("The answer uses a list or heading; Tessa speaks in sentences.");
            }
        }

        internal static string ToolName(string reported)
        {
            if (string.IsNullOrEmpty(reported)) { return reported; }
            // Tessa's catalogue names functions "Tools-x"; the check set uses the bare name.
            return reported.StartsWith("Tools-", StringComparison.Ordinal)
                ? reported.Substring("Tools-".Length)
                : reported;
        }

        internal static readonly string[] AskingWhich =
        {
            "which service", "what service", "which one do you mean", "which node",
            "tell me the service", "tell me which", "service name", "don't know which",
            "do not know which", "don't have the service", "do not have the service"
        };

        /// <summary>
        /// Multiline lets ^ match at every line start, so any line that opens with a bullet (-, *
        /// or •), a numbered item such as "1." or "2)", or one to six # followed by whitespace
        /// counts as a list or heading.
        /// </summary>
        private static readonly Regex ListLine = new Regex(
            @"^\s*(?:[-*•]\s+|\d+[.)]\s+|#{1,6}\s)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>
        /// A word starts with a letter or digit and may go on with letters, digits, apostrophes and
        /// hyphens, so "don't" and "well-known" each count once and a lone "-" counts as nothing.
        /// </summary>
        private static readonly Regex Words = new Regex(
            @"[\p{L}\p{N}][\p{L}\p{N}'’\-]*",
            RegexOptions.CultureInvariant);

        internal static int CountWords(string text)
            => string.IsNullOrEmpty(text) ? 0 : Words.Matches(text).Count;

        /// <summary>
        /// Matches the service name with everything but letters and digits dropped and case
        /// folded, so spaces, hyphens, underscores and slashes don't get in the way.
        /// </summary>
        internal static bool MentionsService(string text, string service)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(service)) { return false; }
            var hay = Squash(text);
            // For example, "Order Service" and "order_service" both squash to "orderservice"; a
            // service name made only of punctuation squashes to empty and never matches.
            var needle = Squash(service);
            return needle.Length > 0 && hay.Contains(needle);
        }

        private static string Squash(string s)
            => new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        private static string Describe(TessaSkillRoute route)
        {
            // Gives "skill/agent" when an agent took the turn, otherwise just the skill id.
            return string.IsNullOrEmpty(route.AgentId)
                ? route.SkillId
                : route.SkillId + "/" + route.AgentId;
        }

        private static string Distinct(IEnumerable<string> names)
            => string.Join(", ", names.Distinct());
    }
}
