/*
 * Every five seconds while the application plays, fills the table with the facilities that are not
 * instrumented, least idle first, up to RowCount rows. OnEnable starts the polling coroutine. Each
 * tick takes the manager's facility snapshot, drops null entries and objects without a facility
 * component, and binds five cells per facility. If building the list throws, that tick is skipped
 * and the next one retries.
 */
using System;
using System.Collections;
using System.Linq;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// Dependency table: each row is an uninstrumented facility with its service,
    /// driver, status, operation count and the time since its last operation.
    /// </summary>
    public class DependencyTableDataProvider : ServiceNavigationTableDataProviderControl
    {
        /// <summary>
        /// One wait object is created here and returned on every tick, so polling allocates no new
        /// wait.
        /// </summary>
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        protected override void OnEnable()
        {
            base.OnEnable();

            StartCoroutine(BackgroundUpdater());
        }

        private IEnumerator BackgroundUpdater()
        {
            // Every five seconds.
            return this.WhileApplicationPlaying(delegate
            {
                UpdateSnapShot();

                return _waitFiveSeconds;
            });
        }

        private void UpdateSnapShot()
        {
            // Without a manager the table keeps whatever rows it already shows.
            if (Manager == null)
                return;

            System.Collections.Generic.List<GenericFacilityControl> facilities;
            try
            {
                // ToList runs the whole query inside the try, so an exception from the snapshot is
                // caught here rather than later in UpdateBindings.
                facilities = Manager.FacilitiesSnapshot()
                    .Where(go => go != null)
                    .Select(go => go.GetComponent<GenericFacilityControl>())
                    .Where(f => f != null && !f.IsInstrumented)
                    // Least idle first.
                    .OrderBy(f => f.IdleSeconds)
                    .Take(RowCount)
                    .ToList();
            }
            catch (Exception)
            {
                return;
            }

            UpdateBindings(facilities.Select(f =>
            {
                // tags[0] names the service, tags[1] the driver.
                var service = f.Tags is { Length: > 0 } ? f.Tags[0] : string.Empty;
                // With only one tag, the service is tags[0] and the driver shows a dash, while
                // with no tags the service cell is empty.
                var driver = f.Tags is { Length: > 1 } ? f.Tags[1] : "—";
                var status = FacilityStatus.Resolve(f);

                // The cells go in the order service, driver, status, operation count, idle time.
                return new[]
                {
                    new TableContent(TableContent.GetColorFromGuid(service), service),
                    new TableContent(driver),
                    new TableContent(status.Color, status.Label),
                    new TableContent(FacilityFormat.FormatOperationCount(f.OperationCount)),
                    new TableContent(FacilityFormat.FormatIdleSeconds(f.IdleSeconds))
                };
            }));
        }
    }
}
