/*
 * Keeps a thread-safe map from a consumable-type string to a highlight flag.
 */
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
        // Both the add and update paths store the new state, so the latest call wins.
        _highlights.AddOrUpdate(consumableType, state, (ct, s) => state );
    }

    public bool IsHighlighted(string consumableType)
    {
        // A type never set reads as not highlighted.
        return _highlights.TryGetValue(consumableType, out var state) && state;
    }
}
