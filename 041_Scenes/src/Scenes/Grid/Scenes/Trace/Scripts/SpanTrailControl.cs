/*
 * Keeps the most recently added Transform for each type string in a concurrent dictionary. Adding
 * a type again replaces the earlier entry, lookups report whether an entry exists, and Clear
 * removes every entry.
 */
using System.Collections.Concurrent;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts;

public class SpanTrailControl : MonoBehaviour
{
    private readonly ConcurrentDictionary<string, Transform> _trail = new();

    public void AddTrail(string consumableType, Transform tran)
    {
        _trail.AddOrUpdate(consumableType, tran, (key, p) => tran);
    }

    public bool TryGetPosition(string consumableType, out Transform tran) => _trail.TryGetValue(consumableType, out tran);

    public void Clear()
    {
        _trail.Clear();
    }
}
