using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace IF.Unity.Assistant.Scripts.Checks
{
    /// <summary>
    /// A set of check definitions, as read from JSON.
    /// </summary>
    public sealed class TessaCheckSet
    {
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("defaults")]
        public TessaCheckDefaults Defaults { get; set; } = new TessaCheckDefaults();

        [JsonProperty("checks")]
        public List<TessaCheck> Checks { get; set; } = new List<TessaCheck>();

        /// <summary>
        /// Parses the JSON shape. A set with a duplicate id, a blank field or
        /// an unknown route does not load: judging on one would quietly drop a
        /// check (duplicate ids) or judge the wrong thing (a mistyped route).
        /// </summary>
        /// <param name="json">The check set's text.</param>
        /// <returns>The parsed, validated set.</returns>
        /// <exception cref="ArgumentException">The text is empty.</exception>
        /// <exception cref="FormatException">The set parsed but is invalid.</exception>
        public static TessaCheckSet Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("The check set is empty.", nameof(json));
            }

            var set = JsonConvert.DeserializeObject<TessaCheckSet>(json);
            if (set == null)
            {
                throw new FormatException("The check set did not parse.");
            }

            // JSON that sets these to null explicitly overrides the initialisers, so they are
            // restored before validation reads them.
            set.Defaults ??= new TessaCheckDefaults();
            set.Checks ??= new List<TessaCheck>();

            var problems = set.Problems().ToList();
            if (problems.Count > 0)
            {
                throw new FormatException("The check set is invalid: " + string.Join("; ", problems));
            }

            return set;
        }

        /// <summary>Everything wrong with the set, for the error message and the tests. Empty when it is sound.</summary>
        public IEnumerable<string> Problems()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < Checks.Count; i++)
            {
                var c = Checks[i];
                // The name is worked out before the null check so a null entry can still be
                // reported by its position, counted from 1.
                var name = string.IsNullOrWhiteSpace(c?.Id) ? $"check #{i + 1}" : c.Id;

                if (c == null)
                {
                    yield return name + " is null";
                    continue;
                }

                if (string.IsNullOrWhiteSpace(c.Id))
                {
                    yield return name + " has no id";
                }
                else if (!seen.Add(c.Id))
                {
                    yield return name + " appears twice";
                }

                if (string.IsNullOrWhiteSpace(c.Why))
                {
                    yield return name + " has no why";
                }

                if (c.Turns == null || c.Turns.Count == 0 || c.Turns.Any(string.IsNullOrWhiteSpace))
                {
                    yield return name + " has an empty turn";
                }

                if (!IsValidRoute(c.Route))
                {
                    yield return name + " has an unknown route '" + c.Route + "'";
                }

                // A check that judges the service name is only valid if it also needs a service,
                // or it would be graded against a run with none.
                if (c.NameService || c.ToolArgsNameService != null)
                {
                    if (!c.NeedsService)
                    {
                        yield return name + " judges the service but does not need one";
                    }
                }

                // Only checked when both lists are present; a missing list is taken as no
                // constraint.
                if (c.AnyOfTools != null && c.NoneOfTools != null
                    && c.AnyOfTools.Intersect(c.NoneOfTools).Any())
                {
                    yield return name + " both requires and forbids a tool";
                }
            }
        }

        private static bool IsValidRoute(string route)
        {
            return route == "never"
                || route == "any"
                || (route != null && route.StartsWith("agent:", StringComparison.Ordinal)
                                 && route.Length > "agent:".Length);
        }
    }

    /// <summary>What one run of one check did, written down. Everything the grading reads is copied out of here, so a recording can be graded, tested and logged.</summary>
    public sealed class TessaCheckRecord
    {
        /// <summary>Turns that were actually spoken, in order.</summary>
        public List<string> TurnsSent { get; set; } = new List<string>();

        /// <summary>
        /// One entry per turn that produced a reply, in order. A turn that threw
        /// (timed out, refused by the service) has no entry: <see cref="Answers"/>
        /// running short is how a grader tells occurred from did-not-occur, and
        /// padding with null or empty text would hand that to a contains check,
        /// where <c>"".Contains("")</c> is true.
        /// </summary>
        public List<string> Answers { get; set; } = new List<string>();

        /// <summary>Every tool the service's turns report calling.</summary>
        public List<TessaToolCall> ToolCalls { get; set; } = new List<TessaToolCall>();

        public List<TessaSkillRoute> Routes { get; set; } = new List<TessaSkillRoute>();

        /// <summary>The platform the service was standing on for this run, written into the log.</summary>
        public string Service { get; set; }

        /// <summary>Set when the run could not complete: the service refused or the turn timed out.</summary>
        public string Error { get; set; }

        /// <summary>Seconds the whole run took, for the log.</summary>
        public double Seconds { get; set; }
    }

    /// <summary>One tool the service's turns reported calling.</summary>
    public sealed class TessaToolCall
    {
        public int Turn { get; set; }

        /// <summary>The qualified name, as the turn surface reports it.</summary>
        public string Name { get; set; }

        /// <summary>The call's arguments, as JSON text.</summary>
        public string Arguments { get; set; }

        /// <summary>What came back from the tool. Empty where the surface gave none.</summary>
        public string Result { get; set; }
    }

    /// <summary>One skill routing notice the service showed during a turn.</summary>
    public sealed class TessaSkillRoute
    {
        public int Turn { get; set; }

        /// <summary>The skill that took the turn.</summary>
        public string SkillId { get; set; }

        /// <summary>The agent that did the work, where the skill delegates.</summary>
        public string AgentId { get; set; }

        /// <summary>The notice line as shown.</summary>
        public string Line { get; set; }
    }
}
