using System;
using UnityEngine;

namespace IF.Unity.UI.Input.Scripts
{
  /// <summary>
  /// A context menu.
  /// </summary>
  /// <remarks>
  /// Provides a simple pattern for accessing an in-world context menu, which may be unique to the current target (such as an NPC) or a simple menu implementation, eg the 'pie menu' action system.
  /// </remarks>
  public interface IMenu
  {
    void Show(Vector3 worldPosition);
    void Hide();
    bool IsOpen { get; }
    /// <summary>
    /// Options are addressed by key for removal, nesting and the OnOptionSelected event.
    /// </summary>
    IMenuOption AddOption(string key, string label, Sprite icon, Action onSelected);
    /// <summary>
    /// The parent is found by the key it was given when added.
    /// </summary>
    IMenuOption AddSubOption(string parentKey, string key, string label, Sprite icon, Action onSelected);
    void RemoveOption(string key);
    void ClearOptions();

    event Action OnOpened;
    event Action OnClosed;
    event Action<string> OnOptionSelected;
  }

  /// <summary>
  /// An option on a context menu.
  /// </summary>
  public interface IMenuOption
  {
    string Key { get; }
    string Label { get; }
    /// <summary>
    /// Nulls are default values, so a label or icon cannot be set to null through this call.
    /// </summary>
    void Update(string label = null, Sprite icon = null);
    void Remove();
  }
}
