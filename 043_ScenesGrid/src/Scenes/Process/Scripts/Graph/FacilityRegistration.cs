using System;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Pure registration sequencing, testable without Unity — in particular that a failing cleanup
    ///     step does not stop the remaining ones.
    /// </summary>
    public static class FacilityRegistration
    {
        /// <summary>Runs each step, counting failures rather than stopping at the first.</summary>
        public static int CleanUp(params Action?[] steps)
        {
            var failures = 0;
            foreach (var step in steps)
            {
                // Null steps are skipped and do not count as failures.
                try { step?.Invoke(); }
                catch (Exception) { failures++; }
            }
            return failures;
        }

        /// <summary>
        ///     Adds the facility and tracks it once the add succeeded. Returns false when the add did not
        ///     succeed; if tracking throws, the rollback runs and the exception is rethrown.
        /// </summary>
        public static bool Register(Func<bool> add, Action track, Action rollback)
        {
            if (!add()) return false;
            // Tracking runs only after a successful add; its exception is rethrown after rollback,
            // and rollback failures are swallowed.
            try { track(); }
            catch (Exception) { CleanUp(rollback); throw; }
            return true;
        }
    }
}
