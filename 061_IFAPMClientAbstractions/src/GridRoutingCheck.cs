using System;

namespace IF.APM.Client.Abstractions
{
    /// <summary>
    /// Refuses deliveries whose grid header does not name the grid they were routed for. Routing keys end in the
    /// grid in its "N" form, for example <c>layout.state.{grid:N}</c>.
    /// </summary>
    public class GridRoutingCheck
    {
        public static readonly GridRoutingCheck Gsid = new GridRoutingCheck("if-gsid");

        public GridRoutingCheck(string headerName)
        {
            HeaderName = headerName ?? throw new ArgumentNullException(nameof(headerName));
        }

        public string HeaderName { get; }

        /// <summary>The grid named by the last component of the routing key, or null when it names none.</summary>
        public static string GridOf(string routingKey)
        {
            if (string.IsNullOrEmpty(routingKey))
                return null;
            var last = routingKey.Substring(routingKey.LastIndexOf('.') + 1);
            return Guid.TryParseExact(last, "N", out var grid) ? grid.ToString("N") : null;
        }

        /// <summary>Whether the tagged grid and the delivered-for grid are both present and the same grid.</summary>
        public static bool Matches(string tagged, string deliveredFor)
        {
            return Guid.TryParse(tagged, out var a) && Guid.TryParse(deliveredFor, out var b) && a == b;
        }
    }
}
