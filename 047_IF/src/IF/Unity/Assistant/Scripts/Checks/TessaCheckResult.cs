using System.Collections.Generic;

namespace IF.Unity.Assistant.Scripts.Checks
{
    public sealed class TessaCheckResult
    {
        public TessaCheck Check { get; set; }

        public TessaCheckRecord Record { get; set; }

        public TessaCheckOutcome Outcome { get; set; }

        /// <summary>True when a turn of the run did not complete.</summary>
        public bool Incomplete => Record?.Error != null;

        public List<string> Reasons { get; set; } = new List<string>();

        /// <summary>
        /// Numbered from 1. Score leaves it at 1, and the runner then sets the actual run number.
        /// </summary>
        public int Run { get; set; } = 1;
    }
}
