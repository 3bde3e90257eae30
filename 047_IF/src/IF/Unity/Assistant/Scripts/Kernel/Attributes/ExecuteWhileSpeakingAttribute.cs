/*
 * Marker attribute with no members, placed on the speech plugin class.
 */
using System;

namespace IF.Unity.Assistant.Scripts.Kernel.Attributes;

public class ExecuteWhileSpeakingAttribute : Attribute
{

}
