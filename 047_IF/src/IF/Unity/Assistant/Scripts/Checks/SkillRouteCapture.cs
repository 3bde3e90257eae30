/*
 * Records which skill and agent handled each turn by acting as a logger provider, so routing
 * decisions are read from log text. Each logger it creates passes formatted messages of two
 * categories, at Information or above, to Observe. Observe keeps data only between BeginTurn and
 * Stop: an assistant "Skill routed" line adds a route, and an executor "Executing agent" line
 * either completes the latest matching route that has no agent yet or adds a new one. Take returns
 * the collected routes and empties the list. All shared state sits behind one lock, so loggers may
 * call in from any thread.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Assistant.Scripts.Checks;

/// <summary>
/// Logger provider that observes the assistant's "which skill took this turn" decision.
/// While a turn is being recorded, the "Skill routed" and "Executing agent" log lines of the
/// assistant and the skill executor are turned into <see cref="TessaSkillRoute"/> entries.
/// </summary>
public sealed class SkillRouteCapture : ILoggerProvider
{
    // Logger categories whose messages carry the routing decision.
    internal const string AssistantCategory = "IF.AI.Assistant.Core.Assistant";
    internal const string ExecutorCategory  = "IF.AI.Assistant.Skills.Core.SkillExecutor";

    /// <summary>
    /// The skill ends at the first slash or whitespace, and the agent is the next run of
    /// non-whitespace, so "Skill routed: weather/forecaster extra" gives weather and forecaster.
    /// </summary>
    private static readonly Regex Routed = new(
        @"^Skill routed: (?<skill>[^/\s]+)/(?<agent>\S+)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored at the start, so a message with any text before "Executing agent" does not match.
    /// </summary>
    private static readonly Regex Executing = new(
        @"^Executing agent (?<agent>\S+) from skill (?<skill>\S+)",
        RegexOptions.CultureInvariant);

    private readonly object             _gate   = new();
    private readonly List<TessaSkillRoute> _routes = new();

    /// <summary>
    /// Stamped on every route recorded until the next BeginTurn.
    /// </summary>
    private int  _turn;
    private bool _recording;

    /// <summary>
    /// Does not clear earlier routes, so routes from several turns build up until Take is called.
    /// </summary>
    public void BeginTurn(int turn)
    {
        lock (_gate)
        {
            _turn      = turn;
            _recording = true;
        }
    }

    /// <summary>
    /// Routes already recorded stay until Take.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _recording = false;
        }
    }

    public List<TessaSkillRoute> Take()
    {
        lock (_gate)
        {
            // The copy is made inside the lock, so later Observe calls cannot change the returned
            // list.
            List<TessaSkillRoute> routes = new List<TessaSkillRoute>(_routes);
            _routes.Clear();
            return routes;
        }
    }

    /// <summary>
    /// A listener is made for every category, but listeners outside the two handled categories
    /// report themselves disabled.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Listener(this, categoryName);

    public void Dispose() { }

    #region observation

    internal void Observe(string category, string message)
    {
        // Null formatter output is dropped.
        if (message is null)
        {
            return;
        }

        lock (_gate)
        {
            if (!_recording)
            {
                return;
            }

            if (category == AssistantCategory)
            {
                Match m = Routed.Match(message);
                if (!m.Success)
                {
                    return;
                }

                // An agent starting with "(" is stored as null, which leaves the route open for a
                // later executor line to fill in.
                string agent = m.Groups["agent"].Value;
                _routes.Add(new TessaSkillRoute
                {
                    Turn    = _turn,
                    SkillId = m.Groups["skill"].Value,
                    AgentId = agent.StartsWith("(", StringComparison.Ordinal) ? null : agent, // "(none)" when no agent fired
                    Line    = message,
                });
                return;
            }

            if (category == ExecutorCategory)
            {
                Match m = Executing.Match(message);
                if (!m.Success)
                {
                    return;
                }

                string skill = m.Groups["skill"].Value;
                string agent = m.Groups["agent"].Value;

                // A matching open route is completed rather than duplicated. For example, "Skill
                // routed: x/(none)" followed by "Executing agent a from skill x" gives one route
                // for x with agent a.
                TessaSkillRoute routed =
                    _routes.FindLast(r => r.Turn == _turn && r.SkillId == skill && r.AgentId is null);
                if (routed is not null)
                {
                    routed.AgentId = agent;
                    return;
                }

                // With no open route to complete, the executor line becomes a route of its own.
                _routes.Add(new TessaSkillRoute
                {
                    Turn    = _turn,
                    SkillId = skill,
                    AgentId = agent,
                    Line    = message,
                });
            }
        }
    }

    #endregion

    // ILogger — only the two relevant categories, at Information and above.
    private sealed class Listener : ILogger
    {
        private readonly SkillRouteCapture _owner;
        private readonly string            _category;
        private readonly bool              _relevant;

        public Listener(SkillRouteCapture owner, string category)
        {
            _owner    = owner;
            _category = category;
            _relevant = category == AssistantCategory || category == ExecutorCategory;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => _relevant && logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception? exception,
                                Func<TState, System.Exception?, string> formatter)
        {
            // Log checks IsEnabled again, because callers may log without asking first.
            if (!IsEnabled(logLevel) || formatter is null)
            {
                return;
            }

            _owner.Observe(_category, formatter(state, exception));
        }
    }
}
