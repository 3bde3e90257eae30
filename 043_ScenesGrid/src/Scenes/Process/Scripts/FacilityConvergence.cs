using System;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// How a facility and a phantom converge on one identity.
    /// </summary>
    public static class FacilityConvergence
    {
        /// <summary>
        /// The tags a facility should present: the service parts when there are any,
        /// otherwise its current tags.
        /// </summary>
        public static string[] PromotedTags(string[] serviceParts, string[] currentTags)
        {
            // A null or empty service-parts array falls back to the current tags, and null current
            // tags give an empty array.
            return serviceParts == null || serviceParts.Length == 0
                ? currentTags ?? Array.Empty<string>()
                : serviceParts;
        }

        /// <summary>
        /// Whether a facility that emitted its own span should be promoted:
        /// only when it is neither instrumented nor a phantom.
        /// </summary>
        public static bool PromoteOnOwnSpan(bool isInstrumented, bool isPhantom)
        {
            // Instrumented facilities and phantoms are never promoted by their own span.
            return !isInstrumented && !isPhantom;
        }
    }
}
