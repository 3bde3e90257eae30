using System.Collections.Concurrent;
using UnityEngine;

namespace IF.Unity.UI.Input.Scripts
{
  /// <summary>
  /// Every member here is empty or returns false, so no object reports hover or selection.
  /// </summary>
  public static class InteractableObjectExtensions
  {
    public static bool HasHover(this Object obj)
    {
      return false;
    }

    public static void SetHover(this Object obj, bool hover = true)
    {
    }

    public static bool IsSelected(this Object obj)
    {
      return false;
    }

    public static void SetSelected(this Object obj, bool selected = true)
    {
    }
  }
}
