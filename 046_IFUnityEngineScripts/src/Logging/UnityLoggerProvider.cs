/*
 * Connects DebugLogger to Microsoft.Extensions.Logging. The provider keeps one DebugLogger per
 * category name in a concurrent cache, and AddUnityConsole registers the provider as a singleton
 * ILoggerProvider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace IF.Unity.Engine.Scripts.Logging
{
    public sealed class UnityLoggerProvider : ILoggerProvider
    {
        private readonly ConcurrentDictionary<string, DebugLogger> _loggers = new ConcurrentDictionary<string, DebugLogger>();

        public ILogger CreateLogger(string categoryName)
        {
            // Under a race the factory may run twice, but GetOrAdd stores and returns only one
            // logger per name.
            return _loggers.GetOrAdd(categoryName, name => new DebugLogger(name));
        }

        public void Dispose()
        {
            _loggers.Clear();
        }
    }

    public static class UnityLoggingExtensions
    {
        public static ILoggingBuilder AddUnityConsole(this ILoggingBuilder builder)
        {
            // TryAddEnumerable skips a registration that is already present, so calling this twice
            // does not duplicate output.
            builder.Services.TryAddEnumerable(
                ServiceDescriptor.Singleton<ILoggerProvider, UnityLoggerProvider>());

            return builder;
        }
    }
}
