/*
 * Tracks the diagram text a conversation holds and how it relates to runs. RememberDiagram
 * replaces the diagram and restarts its run count. RecordRun counts a run and remembers which text
 * ran. Clear resets everything, including the shoebox id. The two parameter classes are plain
 * argument holders whose Description attributes document each property.
 */
using System;
using System.Linq;

namespace IF.Shoebox
{
    /// <summary>The diagram a conversation has loaded into the Shoebox, its runs and its shoebox.</summary>
    public sealed class ShoeboxSession
    {
        /// <summary>
        /// Text of the diagram at the last RecordRun; the ordinal comparison means a reloaded
        /// identical text still counts as having run.
        /// </summary>
        private string _ranDiagram;

        public string Diagram { get; private set; }
        public bool HasDiagram => Diagram != null;
        public int RunCount { get; private set; }
        public int DiagramsLoadedSinceRun { get; private set; }
        public string ShoeboxId { get; set; }
        public bool HasShoeboxId => !string.IsNullOrEmpty(ShoeboxId);
        /// <summary>True when the held diagram is the one that last ran.</summary>
        public bool HeldDiagramHasRun => HasDiagram && string.Equals(_ranDiagram, Diagram, StringComparison.Ordinal);

        /// <summary>Mermaid text without code fences, with \n line ends and no trailing blanks; null when nothing usable is left.</summary>
        public static string Normalise(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Lone \r line ends also become \n, and any line whose trimmed start is ``` is dropped
            // along with its tag, such as "```mermaid".
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd())
                .Where(l => !l.TrimStart().StartsWith("```", StringComparison.Ordinal)).ToList();
            // The outer Trim removes leading and trailing blank lines left after the fences are
            // dropped.
            var joined = string.Join("\n", lines).Trim();
            return joined.Length == 0 ? null : joined;
        }

        public void RememberDiagram(string diagram)
        {
            Diagram = diagram;
            RunCount = 0;
            // Counts loads since the last run; only RecordRun or Clear resets it.
            DiagramsLoadedSinceRun++;
        }

        public void RecordRun()
        {
            RunCount++;
            DiagramsLoadedSinceRun = 0;
            // RunCount is per diagram, since RememberDiagram resets it: load, run, run gives 2,
            // and another load gives 0.
            _ranDiagram = Diagram;
        }

        /// <summary>
        /// Counts lines by splitting on \n, which matches Normalise output; a 3-line diagram run
        /// twice with shoebox id x reads "...has 3 line(s) and has run 2 time(s) in shoebox x."
        /// </summary>
        public string Describe()
            => !HasDiagram ? "No diagram is loaded."
                : $"The loaded diagram has {Diagram.Split('\n').Length} line(s) and has run {RunCount} time(s)"
                  + (HasShoeboxId ? $" in shoebox {ShoeboxId}." : ".");

        public void Clear()
        {
            Diagram = null;
            _ranDiagram = null;
            RunCount = 0;
            DiagramsLoadedSinceRun = 0;
            ShoeboxId = null;
        }
    }

    public sealed class MakeShoeboxParameters
    {
        [System.ComponentModel.Description("The Mermaid diagram (graph/flowchart) of the services to build")]
        public string Diagram { get; set; }
    }

    public sealed class RunShoeboxParameters
    {
        [System.ComponentModel.Description("How many runs (1-5)")] public int? Times { get; set; }
        [System.ComponentModel.Description("Seconds between runs")] public int? DelaySeconds { get; set; }
    }
}
