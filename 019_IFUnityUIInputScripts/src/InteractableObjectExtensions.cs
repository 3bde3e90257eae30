using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IF.Unity.UI.Input.Scripts
{
  /// <summary>
  /// Hover and selection state of any object, by instance id. Selecting a UI control also makes it the
  /// event system's selected object, which is how it is drawn highlighted.
  /// </summary>
  public static class InteractableObjectExtensions
  {
    private static readonly ConcurrentDictionary<int, bool> Hovered = new ConcurrentDictionary<int, bool>();
    private static readonly ConcurrentDictionary<int, bool> Selected = new ConcurrentDictionary<int, bool>();

    public static bool HasHover(this Object obj)
    {
      return obj != null && Hovered.ContainsKey(obj.GetInstanceID());
    }

    public static void SetHover(this Object obj, bool hover = true)
    {
      if (obj == null) return;
      if (hover) Hovered[obj.GetInstanceID()] = true;
      else Hovered.TryRemove(obj.GetInstanceID(), out _);
    }

    public static bool IsSelected(this Object obj)
    {
      return obj != null && Selected.ContainsKey(obj.GetInstanceID());
    }

    public static void SetSelected(this Object obj, bool selected = true)
    {
      if (obj == null) return;
      if (selected) Selected[obj.GetInstanceID()] = true;
      else Selected.TryRemove(obj.GetInstanceID(), out _);

      var control = obj as Component;
      var events = EventSystem.current;
      if (control == null || events == null) return;
      if (selected) events.SetSelectedGameObject(control.gameObject);
      else if (events.currentSelectedGameObject == control.gameObject) events.SetSelectedGameObject(null);
    }
  }
}
