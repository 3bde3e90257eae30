/*
 * Flips the active state of listed objects and the enabled state of listed scripts whenever a
 * trigger collider whose GameObject has the configured name enters or leaves. Enter and exit both
 * flip, so inside the zone the listed items are inverted from their starting state, and leaving
 * puts them back.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    public class ProximityZoneToggleControl : StrictMonoBehaviour
        , ITriggerEnterBehaviour
        , ITriggerExitBehaviour
    {
        public string ProximityZoneName = "ProximityZone";
        public List<GameObject> ObjectsToToggleForProximityZone = new List<GameObject>();
        public List<MonoBehaviour> ScriptsToToggleForProximityZone = new List<MonoBehaviour>();

        /// <summary>
        /// Each item is flipped from its current state rather than set to a fixed value, so two
        /// calls return it to where it started.
        /// </summary>
        public void Toggle()
        {
            ObjectsToToggleForProximityZone.ForEach(o => o.SetActive(!o.activeSelf));
            ScriptsToToggleForProximityZone.ForEach(o => o.enabled = !o.enabled);
        }

        public void OnTriggerExit(Collider other)
        {
            // The name must match exactly and is case-sensitive.
            if (other.gameObject.name == ProximityZoneName)
            {
                Toggle();
            }
        }

        public void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.name == ProximityZoneName)
            {
                Toggle();
            }
        }
    }
}
