using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// One caller of a phantom, measured from the callers' side.
    /// </summary>
    public sealed class PhantomCaller
    {
        /// <summary>
        /// Rates are per minute over the window the owning PhantomCallers was watched for.
        /// </summary>
        public PhantomCaller(string nodeKey, string name, string instance, int callsPerMinute, int failedPerMinute,
            double? waitP95Ms, TimeSpan sinceLastCall)
        {
            NodeKey = nodeKey;
            Name = name;
            Instance = instance;
            CallsPerMinute = callsPerMinute;
            FailedPerMinute = failedPerMinute;
            WaitP95Ms = waitP95Ms;
            SinceLastCall = sinceLastCall;
        }

        /// <summary>The node that did the calling.</summary>
        public string NodeKey { get; }
        public string Name { get; }
        public string Instance { get; }
        public int CallsPerMinute { get; }

        /// <summary>Calls into the phantom that came back failed, per minute.</summary>
        public int FailedPerMinute { get; }

        /// <summary>
        /// p95 wait of the calls, in milliseconds, or <c>null</c> when it is not known.
        /// </summary>
        public double? WaitP95Ms { get; }
        /// <summary>
        /// Time since this caller last called the phantom; the smallest across callers becomes the
        /// overall value.
        /// </summary>
        public TimeSpan SinceLastCall { get; }
    }

    /// <summary>
    /// One failed call into a phantom, named for the caller that made it.
    /// </summary>
    public sealed class PhantomFailedCall
    {
        /// <summary>
        /// The span is the failed call as seen by the caller.
        /// </summary>
        public PhantomFailedCall(string callerKey, string callerName, Span span)
        {
            CallerKey = callerKey;
            CallerName = callerName;
            Span = span;
        }

        public string CallerKey { get; }
        public string CallerName { get; }
        public Span Span { get; }
    }

    /// <summary>Every node that called into a phantom, and how; plus the failed calls themselves.</summary>
    public sealed class PhantomCallers
    {
        public PhantomCallers(bool known, IReadOnlyList<PhantomCaller> callers,
            IReadOnlyList<PhantomFailedCall> failedCalls, int dropped, TimeSpan watched)
        {
            Known = known;
            // Null lists become shared empty arrays, so Callers and FailedCalls are never null.
            Callers = callers ?? NoCallers;
            FailedCalls = failedCalls ?? NoFailures;
            Dropped = dropped;
            Watched = watched;

            // Totals are summed from the callers at construction; an empty list leaves both rates
            // at zero.
            foreach (var caller in Callers)
            {
                CallsPerMinute += caller.CallsPerMinute;
                FailedPerMinute += caller.FailedPerMinute;
                // Keeps the most recent call across callers; it stays null only when there are no
                // callers.
                if (SinceLastCall == null || caller.SinceLastCall < SinceLastCall.Value)
                    SinceLastCall = caller.SinceLastCall;
            }
        }

        static readonly PhantomCaller[] NoCallers = new PhantomCaller[0];
        static readonly PhantomFailedCall[] NoFailures = new PhantomFailedCall[0];

        /// <summary>
        /// Whether the callers' spans were available at all.
        /// </summary>
        public bool Known { get; }

        public IReadOnlyList<PhantomCaller> Callers { get; }

        /// <summary>
        /// Every failed call into the phantom.
        /// </summary>
        public IReadOnlyList<PhantomFailedCall> FailedCalls { get; }

        /// <summary>
        /// The count passed in, kept as given.
        /// </summary>
        public int Dropped { get; }

        /// <summary>The window these rates are measured over.</summary>
        public TimeSpan Watched { get; }

        public int CallsPerMinute { get; }
        public int FailedPerMinute { get; }
        public TimeSpan? SinceLastCall { get; }
    }
}
