namespace IF.Unity.Engine.Scripts.Logging
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Recognises log files written before retention and the single size limit existed, so they can be removed once at
    /// start up and the directory stops growing without bound.
    /// </summary>
    /// <remarks>
    /// Only the dashed daily names are matched, so any other log file is never touched.
    /// Kept free of any Unity or Serilog reference so it is testable outside the engine.
    /// </remarks>
    public class LegacyLogFiles
    {
        /// <summary>
        /// Anchored at both ends and case-insensitive: "DC-2020-01-31.log" matches,
        /// "dc-20200131.log" does not.
        /// </summary>
        private static readonly Regex HyphenatedDailyName = new Regex(@"^dc-\d{4}-\d{2}-\d{2}\.log$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Whether this file name is one the dated roller wrote and the current program will not.</summary>
        public bool IsLegacy(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && HyphenatedDailyName.IsMatch(fileName);
        }

        /// <summary>The subset of given names to remove.</summary>
        public IEnumerable<string> SelectLegacy(IEnumerable<string> fileNames)
        {
            // A null sequence yields nothing instead of throwing.
            if (fileNames == null) yield break;

            foreach (var name in fileNames)
                if (IsLegacy(name)) yield return name;
        }
    }
}
