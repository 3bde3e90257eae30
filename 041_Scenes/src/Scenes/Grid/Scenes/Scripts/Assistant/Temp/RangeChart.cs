/*
 * Holds settable values only, with no behavior: a Guid id, a query string, a Y-axis decimal count,
 * and string titles, type and default label.
 */
using System;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Temp
{
    public class RangeChart
    {
        public Guid Id { get; set; }

        public string Query { get; set; }

        public int YAxisDecimals { get; set; }

        public string Title { get; set; }

        public string Type { get; set; }

        public string XAxisTitle { get; set; }

        public string YAxisTitle { get; set; }

        public string DefaultLabel { get; set; }
    }
}
