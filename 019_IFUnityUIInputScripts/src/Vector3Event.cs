/*
 * Adds a 3D position to an event carrying the alternate flag.
 */
using UnityEngine;

namespace IF.Unity.UI.Input.Scripts
{
  public class Vector3Event : GenericEvent
  {
    public Vector3Event(bool isAlternate) : base(isAlternate)
    {
    }

    public Vector3 Position;
  }
}
