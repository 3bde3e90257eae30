/*
 * Keeps a set of Unity objects keyed by instance id. Adding an object already present keeps the
 * first entry, and removing an absent one does nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IF.Unity.UI.Input.Scripts
{
  public class ObjectManagerControl
  {
    private readonly ConcurrentDictionary<int, Object> _objects = new ConcurrentDictionary<int, Object>();

    public IEnumerable<Object> Objects => _objects.Values;

    public bool Contains(Object obj)
    {
      return _objects.ContainsKey(obj.GetInstanceID());
    }

    public bool Any()
    {
      return _objects.Any();
    }

    public void Add(Object obj)
    {
      _objects.TryAdd(obj.GetInstanceID(), obj);
    }

    public void Remove(Object obj)
    {
      _objects.TryRemove(obj.GetInstanceID(), out _);
    }
  }
}
