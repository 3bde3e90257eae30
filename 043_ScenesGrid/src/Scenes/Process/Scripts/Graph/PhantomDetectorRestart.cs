namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Decides whether a phantom detector needs its enabled flag toggled to (re)start its visitor
    ///     stream: only when it was found and is active and enabled. Kept pure so the decision is
    ///     testable without Unity objects.
    /// </summary>
    public static class PhantomDetectorRestart
    {
        public static bool NeedsToggle(bool found, bool isActiveAndEnabled)
        {
            // A detector that is missing or inactive is not toggled.
            return found && isActiveAndEnabled;
        }
    }
}
