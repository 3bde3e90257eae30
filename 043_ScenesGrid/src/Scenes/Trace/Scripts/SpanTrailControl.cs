/*
 * Remembers the most recent Transform for each consumable-type string in a thread-safe map;
 * AddTrail overwrites earlier entries, TryGetPosition looks one up, and Clear empties it.
 */
using System.Collections.Concurrent;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts;

public class SpanTrailControl : MonoBehaviour
{
    readonly ConcurrentDictionary<string, Transform> _trail = new();

    public void AddTrail(string consumableType, Transform tran)
    {
        _trail.AddOrUpdate(consumableType, tran, (key, p) => tran );
    }

    public bool TryGetPosition(string consumableType, out Transform tran)
    {
        return _trail.TryGetValue(consumableType, out tran);
    }

    public void Clear()
    {
        _trail.Clear();
    }
}
