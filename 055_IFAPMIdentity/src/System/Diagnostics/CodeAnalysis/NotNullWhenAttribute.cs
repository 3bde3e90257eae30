using System;

namespace System.Diagnostics.CodeAnalysis;

/// <summary>Marks an out parameter as non-null when the method returns the given value.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
internal sealed class NotNullWhenAttribute : Attribute
{
    /// <summary>
    /// Only the compiler's nullable flow analysis reads this; the type is internal so it cannot
    /// clash with the framework's own copy on newer targets.
    /// </summary>
    public NotNullWhenAttribute(bool returnValue)
    {
        ReturnValue = returnValue;
    }

    /// <summary>The return value on which the parameter is non-null.</summary>
    public bool ReturnValue { get; }
}
