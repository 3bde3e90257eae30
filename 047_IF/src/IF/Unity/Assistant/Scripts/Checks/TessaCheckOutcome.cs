/*
 * The three possible results recorded for a Tessa check.
 */
namespace IF.Unity.Assistant.Scripts.Checks
{
    public enum TessaCheckOutcome { Passed, Failed, Skipped }
}
