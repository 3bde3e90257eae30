/*
 * Declares an abstract, empty base class deriving from StrictMonoBehaviour; it adds no members of
 * its own.
 */
using System.Collections.Concurrent;

using IF.Unity.Engine.Scripts;

using UnityEngine;

using static IF.Unity.Engine.Scripts.Lumberjack;

namespace IF.Unity.RalviTor.Scripts
{
    public abstract class GenericRalviTorControl : StrictMonoBehaviour
    {
    }
}
