/*
 * Gives the model two kernel functions: the current local time, and conversion of a timestamp to
 * UTC.
 */
using System;
using System.ComponentModel;
using Microsoft.SemanticKernel;

namespace IF.Unity.Assistant.Scripts.Kernel.Plugins;

public class InternalFunctions
{
    [KernelFunction]
    [Description("Gets the current time for the user")]
    public DateTimeOffset GetLocalUserTime()
    {
        return DateTimeOffset.Now;
    }

    [KernelFunction]
    [Description("Converts every DateTimeOffset derived from the input from local to UTC time.")]
    public DateTimeOffset ConvertInputDateTimeOffsetFromLocalToUtc(DateTimeOffset dateTimeOffset)
    {
        // Keeps the same instant and sets the offset to zero, so 10:00+02:00 becomes 08:00+00:00.
        return dateTimeOffset.ToUniversalTime();
    }
}
