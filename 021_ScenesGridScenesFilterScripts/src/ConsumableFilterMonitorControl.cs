/*
 * Every SecondsBeforeRefresh seconds, activates the listed objects when the filter manager holds
 * any trace or log filter, and deactivates them otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterMonitorControl : MonoBehaviour
    {
        public List<GameObject> ObjectsToChangeStateOn = new List<GameObject>();
        [Range(1, 15)] public int SecondsBeforeRefresh = 1;
        /// <summary>
        /// Starting at float.MaxValue makes the first Update run the check at once.
        /// </summary>
        private float _timeSinceLastRefresh = float.MaxValue;
        public FilterManagerControl FiltersManager;

        private void Start()
        {
        }

        // Update is called once per frame
        private void Update()
        {
            _timeSinceLastRefresh += Time.deltaTime;

            if (_timeSinceLastRefresh > SecondsBeforeRefresh)
            {
                // not configured yet, ignore
                if (FiltersManager.IsConfigured == false)
                {
                    _timeSinceLastRefresh = 0f;
                    return;
                }

                var hasFilters = FiltersManager.Filters.TraceFilters.Any() || FiltersManager.Filters.LogFilters.Any();
                ObjectsToChangeStateOn.ForEach(o => o.SetActive(hasFilters));
                _timeSinceLastRefresh = 0f;
            }
        }
    }
}
