/*
 * Flips the active state of listed objects and the enabled state of listed scripts whenever a
 * trigger collider with the given object name enters or leaves this object's triggers.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public class ProximityZoneToggleControl : StrictMonoBehaviour
    {
        public string ProximityZoneName = "ProximityZone";

        public List<GameObject> ObjectsToToggleForProximityZone = new List<GameObject>();
        public List<MonoBehaviour> ScriptsToToggleForProximityZone = new List<MonoBehaviour>();

        public void Toggle()
        {
            ObjectsToToggleForProximityZone.ForEach(new System.Action<GameObject>(
                o =>
                {
                    o.SetActive(!o.activeSelf);
                }));
            ScriptsToToggleForProximityZone.ForEach(new System.Action<MonoBehaviour>(
                o =>
                {
                    o.enabled = !o.enabled;
                }));
        }

        protected override void Update()
        {
            base.Update();
        }

        private void OnTriggerExit(Collider other)
        {
            // Both enter and exit toggle. A full pass through the zone returns everything to its
            // state before entering, and the state inside is the inverse of whatever it started
            // as.
            if (other.gameObject.name == ProximityZoneName) Toggle();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.name == ProximityZoneName) Toggle();
        }
    }
}
