/*
 * Every five seconds while the application plays, rebuilds the rows from the manager's facility
 * snapshot: instrumented facilities only, least idle first and then by key, capped at RowCount,
 * six cells each. Base OnEnable must run first to resolve Manager; a tap on a row's first cell
 * teleports to the facility with that key.
 */
using System;
using System.Collections;
using System.Linq;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using IF.Unity.UI.SimpleTable.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public class ServiceTableDataProvider : ServiceNavigationTableDataProviderControl
    {
        /// <summary>
        /// Cached once so each tick reuses the same wait instead of allocating a new one.
        /// </summary>
        readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        protected override void OnEnable()
        {
            base.OnEnable();

            StartCoroutine(BackgroundUpdater());
        }

        IEnumerator BackgroundUpdater()
        {
            return this.WhileApplicationPlaying(() => { UpdateSnapShot(); return _waitFiveSeconds; });
        }

        void UpdateSnapShot()
        {
            // Manager is set only by the base OnEnable or by a tap's retry, so until then every
            // tick is skipped.
            if (Manager == null) return;

            // Instrumented facilities, least idle first, then by key.
            System.Collections.Generic.List<GenericFacilityControl> facilities;
            try
            {
                facilities = Manager.FacilitiesSnapshot()
                    .Where(go => go != null)
                    .Select(go => go.GetComponent<GenericFacilityControl>())
                    .Where(f => f != null && f.IsInstrumented)
                    .OrderBy(f => f.IdleSeconds)
                    .ThenBy(f => f.Tags != null && f.Tags.Length > 0 ? f.Tags[0] : string.Empty)
                    .Take(RowCount)
                    .ToList();
            }
            catch (Exception)
            {
                // Any failure while querying skips this tick without updating bindings; the next
                // attempt comes five seconds later.
                return;
            }

            // Cells: key, alias, status, operations, idle time, edges.
            UpdateBindings(facilities.Select(f =>
            {
                // Missing tags give empty cells: a facility with one tag shows its key and a blank
                // alias.
                var key = f.Tags != null && f.Tags.Length > 0 ? f.Tags[0] : string.Empty;
                var alias = f.Tags != null && f.Tags.Length > 1 ? f.Tags[1] : string.Empty;
                var status = FacilityStatus.Resolve(f);
                var ops = FacilityFormat.FormatOperationCount(f.OperationCount);
                var idle = FacilityFormat.FormatIdleSeconds(f.IdleSeconds);
                // The edge count of the facility's edge manager, zero without one.
                var edgeControl = f.GetComponent<DirectedGraphEdgeManagerControl>();
                var edges = (edgeControl != null ? edgeControl.EdgeCount : 0).ToString();
                return new[]
                {
                    new TableContent(TableContent.GetColorFromGuid(key), key),
                    new TableContent(alias),
                    new TableContent(status.Color, status.Label),
                    new TableContent(ops),
                    new TableContent(idle),
                    new TableContent(edges),
                };
            }));
        }
    }
}
