/*
 * Keeps an on/off highlight flag for each type string in a concurrent dictionary. Setting a flag
 * overwrites any earlier value, an unknown type reads as not highlighted, and Start and Update do
 * nothing.
 */
using IF.Unity.Threading.Reactive.Scripts;
using System.Collections.Concurrent;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts;

public class SpanHighlighterControl : MonoBehaviour
{
    private readonly ConcurrentDictionary<string, bool> _highlights = new();
    private void Start()
    {
    }


    private void Update()
    {
    }

    public void SetHighlight(string consumableType, bool state)
    {
        _highlights.AddOrUpdate(consumableType, state, (ct, s) => state);
    }

    public bool IsHighlighted(string consumableType)
    {
        return _highlights.TryGetValue(consumableType, out var value) && value;
    }
}
