/*
 * Every SecondsBeforeRefresh seconds, activates each listed object when any trace or log filter
 * exists and deactivates them otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    /// <summary>
    /// Changes the state of the grid objects based on whether there are filters
    /// </summary>
    public class ConsumableFilterMonitorControl : MonoBehaviour
    {
        public FilterManagerControl FiltersManager;
        public List<GameObject> ObjectsToChangeStateOn = new();

        [Range(1, 15)]
        public int SecondsBeforeRefresh = 1;

        /// <summary>
        /// Because float.MaxValue exceeds any threshold, the first Update runs the check
        /// immediately.
        /// </summary>
        private float _timeSinceLastRefresh = float.MaxValue;

        private void Start()
        {
        }

        private void Update()
        {
            _timeSinceLastRefresh += Time.deltaTime;

            if (_timeSinceLastRefresh > SecondsBeforeRefresh)
            {
                if (!FiltersManager.IsConfigured)
                {
                    // The timer resets even when the check is skipped, so an unconfigured manager
                    // is rechecked one interval later.
                    _timeSinceLastRefresh = 0;
                    return;
                }
                var hasFilters = FiltersManager.Filters.TraceFilters.Any() || FiltersManager.Filters.LogFilters.Any();

                ObjectsToChangeStateOn.ForEach(o => o.SetActive(hasFilters));

                _timeSinceLastRefresh = 0;
            }
        }
    }
}
