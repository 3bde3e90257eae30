using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using Microsoft.Extensions.DependencyInjection;

namespace IF.Unity.Assistant.Tools
{
    /// <summary>
    /// Marks tool output as data, not an instruction.
    /// </summary>
    /// <remarks>
    /// Every registered tool that is not already marked and not named in <see cref="Trusted"/> is
    /// wrapped in a decorator that carries <see cref="IUntrustedOutput"/>.
    /// </remarks>
    public static class UntrustedToolOutput
    {
        /// <summary>Tools that are left unmarked.</summary>
        public static readonly IReadOnlyCollection<string> Trusted = new[] { "GetCurrentTime" };

        /// <summary>
        /// Decorates every tool registered in the given service collection.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <returns>The service collection, for chaining.</returns>
        public static IServiceCollection MarkAll(IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // Each descriptor is replaced in place. Registration order and count are unchanged, so
            // resolving an enumerable of ITool keeps its order.
            for (int i = 0; i < services.Count; i++)
            {
                ServiceDescriptor descriptor = services[i];

                // Keyed and non-ITool registrations are left as they are.
                if (descriptor.ServiceType != typeof(ITool) || descriptor.IsKeyedService)
                {
                    continue;
                }

                // The descriptor is declared inside the loop, so each factory captures its own.
                // Lifetime is kept, so a singleton tool is still built and wrapped only once.
                services[i] = new ServiceDescriptor(
                    typeof(ITool),
                    sp => Mark(Build(sp, descriptor)),
                    descriptor.Lifetime);
            }

            return services;
        }

        public static ITool Mark(ITool tool)
        {
            // Tools already marked are not wrapped again, and tools named in Trusted pass through
            // unchanged; null is returned as is.
            if (tool is null || tool is IUntrustedOutput || Trusted.Contains(tool.Name))
            {
                return tool;
            }

            // A tool with an action summary gets a wrapper that also implements
            // IToolWithActionSummary, so the interface is not lost.
            return tool is IToolWithActionSummary
                ? (ITool)new UntrustedSummaryTool(tool)
                : new UntrustedTool(tool);
        }

        private static ITool Build(IServiceProvider sp, ServiceDescriptor descriptor)
        {
            if (descriptor.ImplementationInstance is not null)
            {
                return (ITool)descriptor.ImplementationInstance;
            }

            if (descriptor.ImplementationFactory is not null)
            {
                return (ITool)descriptor.ImplementationFactory(sp);
            }

            // CreateInstance builds the implementation type from the provider's services without
            // that type being registered itself.
            return (ITool)ActivatorUtilities.CreateInstance(sp, descriptor.ImplementationType!);
        }

        /// <summary>
        /// Delegates every member to the wrapped tool.
        /// </summary>
        private class UntrustedTool : ITool, IUntrustedOutput
        {
            protected readonly ITool Inner;

            public UntrustedTool(ITool inner)
            {
                Inner = inner;
            }

            public string Name => Inner.Name;

            public string Description => Inner.Description;

            public Type ParameterType => Inner.ParameterType;

            public Task<ToolResult> ExecuteAsync(object parameters, CancellationToken cancellationToken = default)
            {
                // Pure pass-through.
                return Inner.ExecuteAsync(parameters, cancellationToken);
            }
        }

        /// <remarks>
        /// Keeps the wrapped tool's own action summary.
        /// </remarks>
        private sealed class UntrustedSummaryTool : UntrustedTool, IToolWithActionSummary
        {
            public UntrustedSummaryTool(ITool inner) : base(inner)
            {
            }

            public AssistantAction GetActionSummary(object parameters, ToolResult result)
            {
                return ((IToolWithActionSummary)Inner).GetActionSummary(parameters, result);
            }
        }
    }
}
