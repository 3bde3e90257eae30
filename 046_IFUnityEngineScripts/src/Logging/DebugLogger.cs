using Microsoft.Extensions.Logging;
using System;
using UnityEngine;

namespace IF.Unity.Engine.Scripts.Logging
{
    public class DebugLogger : ILogger
    {
        private readonly string _name;

        // Constructor with category name
        public DebugLogger(string name)
        {
            _name = name;
        }

        // Required - scopes are not needed for basic Unity logging
        public IDisposable BeginScope<TState>(TState state)
        {
            return NullScope.Instance;
        }

        // Required - check if log level is enabled. Unity has no finer severity than these two channels, so
        // Trace and Debug are accepted here and reported as the log rather than refused.
        public bool IsEnabled(LogLevel logLevel)
        {
            // Everything but None is enabled; filtering by level is left to the factory's
            // configuration.
            return logLevel != LogLevel.None;
        }

        // The core logging method - where actual logging happens
        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            if (formatter == null) throw new ArgumentNullException(nameof(formatter));

            var message = formatter(state, exception);

            // A formatter may legitimately render an empty string; with no exception either there is nothing to
            // report, and skipping it avoids writing a timestamp-only line.
            if (string.IsNullOrEmpty(message) && exception == null) return;

            // Timestamp plus short level, so Player.log shows when each line was written and how severe it was
            // without decoding the source back through the category name.
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // The first three letters of the level name, e.g. "INF", "WAR", "CRI".
            var level = logLevel.ToString().ToUpperInvariant().Substring(0, 3);
            var text = $"{time} [{level}] {_name}: {message}";

            // Levels outside these cases, such as None, write nothing.
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                case LogLevel.Information:
                    Debug.Log(text);
                    break;

                case LogLevel.Warning:
                    Debug.LogWarning(text);
                    break;

                case LogLevel.Error:
                case LogLevel.Critical:
                    // The exception is logged as well, so its stack trace says where it came from.
                    if (exception != null)
                    {
                        Debug.LogError(text);
                        // Unity prints the exception with its stack trace, which the formatted
                        // text may not include.
                        Debug.LogException(exception);
                    }
                    else
                    {
                        Debug.LogError(text);
                    }

                    break;
            }
        }

        // Null scope implementation
        private class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new NullScope();

            public void Dispose()
            {
            }
        }
    }

    public class DebugLogger<T> : DebugLogger, ILogger<T>
    {
        /// <summary>
        /// The category is the short type name, without namespace, so two types with the same name
        /// share one.
        /// </summary>
        public DebugLogger() : base(typeof(T).Name)
        {
        }
    }
}
