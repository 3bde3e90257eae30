/*
 * Static helpers that decide whether a grid node is an instrumented service, match a spoken name
 * to a node name, and turn service instance data into plain-text replies. NotFound explains why a
 * name has no match, Find and NewestFailure choose one instance from a list, and Format writes one
 * line per instance with UTC timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public static class ServiceInstancesReport
    {
        /// <summary>
        /// Returns true only when the node is instrumented, the name is not blank and the first tag
        /// equals the trimmed name, ignoring case; tags[0] itself is not trimmed. For example, tags
        /// ["Checkout", "db"] with name " checkout " gives true.
        /// </summary>
        public static bool IsService(bool isInstrumented, string[] tags, string serviceName)
        {
            if (!isInstrumented || string.IsNullOrWhiteSpace(serviceName))
            {
                return false;
            }

            if (tags == null || tags.Length == 0)
            {
                return false;
            }

            return string.Equals(tags[0], serviceName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns 2 for an exact match after trimming, ignoring case, and 1 when the names are
        /// equal once only lowercased letters and digits are kept. For example, "order-service" and
        /// "Order Service" both become "orderservice" and score 1. Anything else, including a blank
        /// input, scores 0.
        /// </summary>
        public static int NameMatch(string nodeName, string spoken)
        {
            if (string.IsNullOrWhiteSpace(nodeName) || string.IsNullOrWhiteSpace(spoken))
            {
                return 0;
            }

            if (string.Equals(nodeName.Trim(), spoken.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            string node = Squeeze(nodeName);
            // The length check keeps two names made only of punctuation, such as "--" and "..",
            // from matching as two empty strings.
            return node.Length > 0 && node == Squeeze(spoken) ? 1 : 0;
        }

        private static string Squeeze(string name) =>
            new string(
                name.Where(char.IsLetterOrDigit)
                    .Select(char.ToLowerInvariant)
                    .ToArray());

        /// <summary>
        /// First checks for an uninstrumented node whose name equals the asked name. If there is
        /// none, lists the instrumented names, with duplicates removed ignoring case and sorted,
        /// and shows at most 12 of them. For example, 15 services show 12 names followed by " and 3
        /// more".
        /// </summary>
        public static string NotFound(string serviceName, IEnumerable<(bool IsInstrumented, string? Name)>? nodes)
        {
            string name = serviceName?.Trim() ?? string.Empty;
            // A null node list counts as empty, and nodes with blank names are dropped before
            // either check.
            List<(bool IsInstrumented, string? Name)> named = (nodes ?? Enumerable.Empty<(bool IsInstrumented, string? Name)>())
                .Where(n => !string.IsNullOrWhiteSpace(n.Name)).ToList();

            if (named.Any(n => !n.IsInstrumented && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return $"'{name}' is on the grid, but its node is not marked as an instrumented service right now " +
                       "(it may be showing as a phantom), so its instances are not tracked.";
            }

            var services = named.Where(n => n.IsInstrumented).Select(n => n.Name!).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            if (services.Count == 0)
            {
                return $"No service named '{name}' is on this service map, and it has no instrumented services yet.";
            }

            string list = string.Join(", ", services.Take(12));
            string more = services.Count > 12 ? $" and {services.Count - 12} more" : string.Empty;
            return $"No service named '{name}' is on this service map. The services it has: {list}{more}.";
        }

        /// <summary>
        /// The case-sensitive search runs first, so if two ids differ only by case, the exact one
        /// wins. The case-insensitive search is only a fallback. A null list or a blank id gives
        /// null.
        /// </summary>
        public static ServiceInstanceSummary Find(IReadOnlyList<ServiceInstanceSummary> instances, string instanceId)
        {
            if (instances == null || string.IsNullOrWhiteSpace(instanceId))
            {
                return null;
            }

            string id = instanceId.Trim();
            return instances.FirstOrDefault(i => string.Equals(i.InstanceId, id, StringComparison.Ordinal)) ??
                   instances.FirstOrDefault(i => string.Equals(i.InstanceId, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only instances with both an error time and a trace id are considered. The latest error
        /// time wins, and null is returned when none qualify.
        /// </summary>
        public static ServiceInstanceSummary NewestFailure(IReadOnlyList<ServiceInstanceSummary> instances)
        {
            if (instances == null)
            {
                return null;
            }

            return instances
                .Where(i => i.LastErrorAt.HasValue && !string.IsNullOrEmpty(i.LastErrorTraceId))
                .OrderByDescending(i => i.LastErrorAt.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// An empty or null list gives one line, which depends on whether any spans lacked an
        /// instance id. Otherwise a header with countLine is followed by one line per instance, in
        /// the order given.
        /// </summary>
        public static string Format(string serviceName, IReadOnlyList<ServiceInstanceSummary> instances, string countLine, long unattributedSpans)
        {
            StringBuilder report = new StringBuilder();

            if (instances == null)
            {
                instances = Array.Empty<ServiceInstanceSummary>();
            }

            if (instances.Count == 0)
            {
                report.Append(unattributedSpans > 0
                    ? $"{serviceName}: its spans name no instance (service.instance.id is not set), so its instances cannot be told apart."
                    : $"{serviceName}: no instances seen yet.");
                return report.ToString();
            }

            report.Append(serviceName).Append(": ").Append(countLine).Append('.');

            foreach (ServiceInstanceSummary instance in instances)
            {
                report.Append('\n')
                    .Append("- ").Append(instance.InstanceId)
                    .Append(instance.IsActive ? " (active)" : " (quiet)")
                    .Append(", last seen ").Append(Utc(instance.LastSeen))
                    .Append(", ").Append(instance.SpanCount.ToString(CultureInfo.InvariantCulture)).Append(" spans")
                    .Append(", ").Append(instance.ErrorCount.ToString(CultureInfo.InvariantCulture)).Append(instance.ErrorCount == 1 ? " error" : " errors");
                // Uses the same test as NewestFailure, so an error is only described when it has a
                // trace id to point to.
                if (instance.LastErrorAt.HasValue && !string.IsNullOrEmpty(instance.LastErrorTraceId))
                {
                    report.Append(", newest error at ").Append(Utc(instance.LastErrorAt.Value)).Append(" in trace ").Append(instance.LastErrorTraceId);
                }
            }

            if (unattributedSpans > 0)
            {
                report.Append('\n').Append(unattributedSpans.ToString(CultureInfo.InvariantCulture)).Append(" more spans named no instance.");
            }

            return report.ToString();
        }

        /// <summary>
        /// Converts to UTC before formatting, so the 'Z' suffix holds whatever offset the value
        /// had.
        /// </summary>
        private static string Utc(DateTimeOffset at) =>
            at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
}
