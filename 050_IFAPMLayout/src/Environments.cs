/*
 * Maps each layout environment to one fixed lowercase name.
 */
using System;

namespace IF.APM.Layout
{
    /// <summary>
    /// The one lowercase spelling of an environment.
    /// </summary>
    internal static class Environments
    {
        public static string Name(LayoutEnvironment environment)
        {
            // Any value outside the three named members, such as an integer cast to the enum,
            // throws instead of producing a name.
            return environment switch
            {
                LayoutEnvironment.Dev => "dev",
                LayoutEnvironment.Test => "test",
                LayoutEnvironment.Prod => "prod",
                _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, "Unknown environment.")
            };
        }
    }
}
