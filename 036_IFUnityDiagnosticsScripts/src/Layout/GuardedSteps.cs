namespace IF.Unity.Diagnostics.Scripts.Layout;

using System;
using Microsoft.Extensions.Logging;

/// <summary>
///     Runs a cosmetic step and swallows whatever it throws (except cancellation), counting the failures.
///     Cosmetic steps such as the affinity tint must never throw into queue drain or pull processing.
/// </summary>
public sealed class GuardedSteps
{
    private readonly ILogger? _logger;

    public GuardedSteps(ILogger? logger)
    {
        this._logger = logger;
    }

    /// <summary>Cosmetic failures swallowed, since construction.</summary>
    public long Failures { get; private set; }

    /// <summary>Returns true when the step ran clean; false when it threw (the throw is swallowed).</summary>
    public bool Run(string name, Action step)
    {
        try
        {
            step();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through uncounted, so Run returns false only for a step that
            // really failed.
            throw;
        }
        catch (Exception ex)
        {
            // Count always; log the first, then every 100th.
            this.Failures++;
            // Logs the first failure and every 100th, so 250 failures write three warnings.
            if (this.Failures == 1L || this.Failures % 100L == 0L)
            {
                this._logger?.LogWarning(
                    "[Layout] {Step} failed ({Type}); carrying on (failures {Count}).",
                    name,
                    ex.GetType().Name,
                    this.Failures);
            }

            return false;
        }
    }
}
