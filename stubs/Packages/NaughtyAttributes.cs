// Stand-in for the NaughtyAttributes inspector package: attributes only, with no effect outside the editor.
using System;

namespace NaughtyAttributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RequiredAttribute : Attribute
    {
        public RequiredAttribute(string message = null) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumFlagsAttribute : Attribute { }
}
