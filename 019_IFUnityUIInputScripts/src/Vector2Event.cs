/*
 * Adds a 2D position to an event carrying the alternate flag.
 */
using UnityEngine;

namespace IF.Unity.UI.Input.Scripts
{
  public class Vector2Event : GenericEvent
  {
    public Vector2Event(bool isAlternate) : base(isAlternate)
    {
    }

    public Vector2 Position;
  }
}
