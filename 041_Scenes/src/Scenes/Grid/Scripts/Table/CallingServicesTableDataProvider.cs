/*
 * Fills a table with the instrumented facilities that have an edge to the facility this component
 * sits under. Each time the component is enabled it starts a coroutine that refreshes the table
 * every five seconds for as long as the application plays. Each refresh resolves and caches the
 * dependency's key, filters the manager's facility snapshot by edge, orders the matches by idle
 * time and binds at most RowCount rows. Manager, RowCount and UpdateBindings are inherited from
 * the base class.
 */
using System;
using System.Collections;
using System.Linq;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// Shows the most-recently-updated upstream facilities calling into the
    /// current dependency facility.
    /// </summary>
    public class CallingServicesTableDataProvider : ServiceNavigationTableDataProviderControl
    {
        /// <summary>
        /// One wait object is created once and handed back on every cycle.
        /// </summary>
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5);

        private GenericFacilityControl _dependency;

        private string _dependencyKey;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Takes the nearest GenericFacilityControl on this object or one of its parents. If
            // none exists, every refresh returns early.
            _dependency = GetComponentInParent<GenericFacilityControl>();

            StartCoroutine(BackgroundUpdater());
        }

        IEnumerator BackgroundUpdater()
        {
            return this.WhileApplicationPlaying(() =>
            {
                UpdateSnapShot();
                return _waitFiveSeconds;
            });
        }

        private void UpdateSnapShot()
        {
            if (_dependency == null || Manager == null)
                return;

            // The key is looked up only once it resolves. A null result is retried on the next
            // five-second cycle.
            if (_dependencyKey == null)
            {
                _dependencyKey = Manager.GetFacilityKey(_dependency.gameObject);

                if (_dependencyKey == null)
                    return;
            }

            try
            {
                var candidates = new System.Collections.Generic.List<GenericFacilityControl>();

                foreach (var facility in Manager.FacilitiesSnapshot())
                {
                    if (facility == null)
                        continue;

                    var downstream = facility.GetComponent<GenericFacilityControl>();
                    if (downstream == null || !downstream.IsInstrumented)
                        continue;

                    var edgeManager = facility.GetComponent<DirectedGraphEdgeManagerControl>();
                    // A facility counts as a caller only if its own edge manager holds an edge
                    // keyed by this dependency.
                    if (edgeManager == null || !edgeManager.EdgeExists(_dependencyKey))
                        continue;

                    candidates.Add(downstream);
                }

                // Fewest idle seconds means most recent activity: idle times of 3, 40 and 12 with
                // a RowCount of 2 give the rows for 3 and 12.
                var facilities = candidates
                    .OrderBy(f => f.IdleSeconds)
                    .Take(RowCount)
                    .ToList();

                UpdateBindings(facilities.Select(CreateRow));
            }
            catch (Exception)
            {
                // Swallow.
            }
        }

        private static TableContent[] CreateRow(GenericFacilityControl facility)
        {
            // Missing tags become empty strings. The first tag also sets the colour of the first
            // cell.
            var idc = facility.Tags?.Length > 0 ? facility.Tags[0] : string.Empty;
            var environment = facility.Tags?.Length > 1 ? facility.Tags[1] : string.Empty;

            var status = FacilityStatus.Resolve(facility);
            var operations = FacilityFormat.FormatOperationCount(facility.OperationCount);
            var lastSeen = FacilityFormat.FormatIdleSeconds(facility.IdleSeconds);

            // The columns are, in order: first tag, second tag, status, operation count and last
            // seen.
            return new[]
            {
                new TableContent(TableContent.GetColorFromGuid(idc), idc),
                new TableContent(environment),
                new TableContent(status.Color, status.Label),
                new TableContent(operations),
                new TableContent(lastSeen)
            };
        }
    } // CallingServicesTableDataProvider
} // Scenes.Grid.Scripts.Table
