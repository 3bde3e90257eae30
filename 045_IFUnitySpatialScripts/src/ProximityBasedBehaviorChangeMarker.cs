/*
 * Switches listed GameObjects and MonoBehaviours off or on when ApplyProximity runs, and puts them
 * back when RevertProximity runs. The _isApplied flag makes the two calls alternate, so a repeated
 * call of either does nothing. Apply fills two dictionaries with the states from before it changed
 * anything, and Revert writes them back and empties them. Each call raises its UnityEvent after
 * the change.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Proximity-driven enable/disable marker. Applying remembers the original
    /// states of the listed objects and scripts, and reverting restores them.
    /// </summary>
    public class ProximityBasedBehaviorChangeMarker : StrictMonoBehaviour
    {
        public List<GameObject> ObjectsToDisableInProximity = new List<GameObject>();

        public List<MonoBehaviour> ScriptsToDisableInProximity = new List<MonoBehaviour>();

        public List<GameObject> ObjectsToEnableInProximity = new List<GameObject>();

        public List<MonoBehaviour> ScriptsToEnableInProximity = new List<MonoBehaviour>();

        [Header("Events")]
        public UnityEvent OnProximityApplied;
        public UnityEvent OnProximityReverted;

        /// <summary>
        /// Keyed by the object itself, so an object listed more than once is recorded once.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _originalObjectActiveStates = new Dictionary<GameObject, bool>();
        private readonly Dictionary<MonoBehaviour, bool> _originalScriptEnabledStates = new Dictionary<MonoBehaviour, bool>();
        /// <summary>
        /// Guards Apply and Revert so they alternate; without it, a second Apply would record the
        /// already-changed states as originals.
        /// </summary>
        private bool _isApplied;

        private void Awake()
        {
            // Without a Collider the marker cannot be found by OverlapSphere,
            // so it disables itself.
            if (GetComponent<Collider>() == null)
            {
                Debug.LogWarning($"'{gameObject.name}' does not have a Collider. It won't be detected by OverlapSphere.", this);
                // Only the component is disabled; ApplyProximity and RevertProximity are public
                // and do not check enabled.
                enabled = false;
                return;
            }
        }

        public void ApplyProximity()
        {
            if (_isApplied) return;

            // Clearing starts each application with no recorded states.
            _originalObjectActiveStates.Clear();
            _originalScriptEnabledStates.Clear();

            // Remember-before-assign: only the first recorded state of each
            // object or script is kept.
            foreach (var obj in ObjectsToDisableInProximity)
            {
                if (obj == null) continue;
                if (!_originalObjectActiveStates.ContainsKey(obj))
                    _originalObjectActiveStates[obj] = obj.activeSelf;
                obj.SetActive(false);
            }

            foreach (var script in ScriptsToDisableInProximity)
            {
                if (script == null) continue;
                if (!_originalScriptEnabledStates.ContainsKey(script))
                    _originalScriptEnabledStates[script] = script.enabled;
                script.enabled = false;
            }

            // The enable lists run after the disable lists, so an object on both ends up active,
            // yet Revert still restores the state it had before Apply.
            foreach (var obj in ObjectsToEnableInProximity)
            {
                if (obj == null) continue;
                if (!_originalObjectActiveStates.ContainsKey(obj))
                    _originalObjectActiveStates[obj] = obj.activeSelf;
                obj.SetActive(true);
            }

            foreach (var script in ScriptsToEnableInProximity)
            {
                if (script == null) continue;
                if (!_originalScriptEnabledStates.ContainsKey(script))
                    _originalScriptEnabledStates[script] = script.enabled;
                script.enabled = true;
            }

            _isApplied = true;
            // The event fires only after every listed change is made, and not at all for a
            // repeated call.
            OnProximityApplied?.Invoke();
        }

        public void RevertProximity()
        {
            if (!_isApplied) return;

            // Restore order follows dictionary enumeration, not the order of the lists.
            foreach (var kvp in _originalObjectActiveStates)
            {
                var obj = kvp.Key;
                // A destroyed Unity object compares equal to null here and is skipped.
                if (obj == null) continue;
                // An exception from one object is swallowed, so the remaining states are still
                // restored.
                try
                {
                    obj.SetActive(kvp.Value);
                }
                catch { }
            }

            foreach (var kvp in _originalScriptEnabledStates)
            {
                var script = kvp.Key;
                if (script == null) continue;
                try
                {
                    script.enabled = kvp.Value;
                }
                catch { }
            }

            // Emptying the records and resetting the flag lets the next Apply capture fresh
            // states.
            _originalObjectActiveStates.Clear();
            _originalScriptEnabledStates.Clear();
            _isApplied = false;
            OnProximityReverted?.Invoke();
        }
    }
}
