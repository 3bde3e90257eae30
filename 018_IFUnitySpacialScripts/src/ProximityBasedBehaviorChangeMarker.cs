/*
 * Switches a set of objects and scripts on or off while something is near, then puts them back.
 * ApplyProximity records each target's prior active or enabled state, forces the configured states
 * and fires the applied event. RevertProximity writes the recorded states back, clears them and
 * fires the reverted event. A flag makes each call do nothing unless the other one ran last, so
 * repeated calls in a row change nothing.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

namespace IF.Unity.Spacial.Scripts
{
    public class ProximityBasedBehaviorChangeMarker : StrictMonoBehaviour
    {
        [Header("Events")]
        public UnityEvent OnProximityApplied;

        public UnityEvent OnProximityReverted;

        public List<GameObject> ObjectsToDisableInProximity = new List<GameObject>();

        public List<MonoBehaviour> ScriptsToDisableInProximity = new List<MonoBehaviour>();

        public List<GameObject> ObjectsToEnableInProximity = new List<GameObject>();

        public List<MonoBehaviour> ScriptsToEnableInProximity = new List<MonoBehaviour>();
        private readonly Dictionary<GameObject, bool> _originalObjectActiveStates = new Dictionary<GameObject, bool>();
        private readonly Dictionary<MonoBehaviour, bool> _originalScriptEnabledStates = new Dictionary<MonoBehaviour, bool>();
        private bool _isApplied;

        void Awake()
        {
            // ensure Collider exists
            if (GetComponent<Collider>() == null)
            {
                // Without a Collider the marker cannot be found by sphere overlap queries, so
                // after the warning it disables itself.
                Debug.LogWarning($"'{name}' does not have a Collider. It won't be detected by OverlapSphere.", this);
                enabled = false;
            }
        }

        public void ApplyProximity()
        {
            if (_isApplied)
                return;

            // Recording starts fresh on each apply, so states saved in an earlier cycle are never
            // restored.
            _originalObjectActiveStates.Clear();
            _originalScriptEnabledStates.Clear();

            // Objects to disable
            foreach (GameObject o in ObjectsToDisableInProximity)
                if (o != null)
                {
                    // Only the first sighting of an object is recorded. If it appears in both the
                    // disable and enable lists, the saved value is its state before applying,
                    // while the enable list, processed later, decides its state during proximity.
                    if (!_originalObjectActiveStates.ContainsKey(o))
                        _originalObjectActiveStates[o] = o.activeSelf;
                    o.SetActive(false);
                }

            // Scripts to disable
            foreach (MonoBehaviour s in ScriptsToDisableInProximity)
                if (s != null)
                {
                    // Scripts follow the same first-sighting rule: the saved flag is the one read
                    // before any list changed it.
                    if (!_originalScriptEnabledStates.ContainsKey(s))
                        _originalScriptEnabledStates[s] = s.enabled;
                    s.enabled = false;
                }

            // Objects to enable
            foreach (GameObject o in ObjectsToEnableInProximity)
                if (o != null)
                {
                    if (!_originalObjectActiveStates.ContainsKey(o))
                        _originalObjectActiveStates[o] = o.activeSelf;
                    o.SetActive(true);
                }

            // Scripts to enable
            foreach (MonoBehaviour s in ScriptsToEnableInProximity)
                if (s != null)
                {
                    if (!_originalScriptEnabledStates.ContainsKey(s))
                        _originalScriptEnabledStates[s] = s.enabled;
                    s.enabled = true;
                }

            _isApplied = true;
            OnProximityApplied?.Invoke();
        }

        public void RevertProximity()
        {
            if (!_isApplied)
                return;

            // Restore objects
            foreach (KeyValuePair<GameObject, bool> kv in _originalObjectActiveStates)
            {
                GameObject go = kv.Key;
                // Objects destroyed since applying compare equal to null in Unity and are skipped.
                // Errors from SetActive are swallowed so one failure does not stop the rest.
                if (go == null)
                    continue;
                try
                {
                    go.SetActive(kv.Value);
                }
                catch
                {
                    /* ignore */
                }
            }

            // Restore scripts
            foreach (KeyValuePair<MonoBehaviour, bool> kv in _originalScriptEnabledStates)
            {
                MonoBehaviour comp = kv.Key;
                if (comp == null)
                    continue;
                try
                {
                    comp.enabled = kv.Value;
                }
                catch
                {
                    /* ignore */
                }
            }

            // Clearing after restoring means the next apply records current states rather than old
            // ones.
            _originalObjectActiveStates.Clear();
            _originalScriptEnabledStates.Clear();
            _isApplied = false;
            OnProximityReverted?.Invoke();
        }
    }
}
