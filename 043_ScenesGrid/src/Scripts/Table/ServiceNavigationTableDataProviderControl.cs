using System.Linq;
using Scenes.Grid.Scenes.Process.Scripts;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using UnityEngine;
using Component = UnityEngine.Component;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// The tap-to-teleport behaviour shared by the tables that list service
    /// facilities. A row tap walks the avatar to the facility it names. The
    /// snapshot behaviour stays in each derived control; only the tap handling
    /// and the teleport live here.
    /// </summary>
    public abstract class ServiceNavigationTableDataProviderControl : TableDataProviderControl
    {
        /// <summary>
        /// Either field may stay null until TryResolveManagers finds the scene object.
        /// </summary>
        protected ServiceDiagnosticsManagerControl Manager;
        protected AvatarManagerControl AvatarManager;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Either manager may not exist yet; TryResolveManagers retries later.
            Manager = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>();
            AvatarManager = this.GetSingleInstanceComponent<AvatarManagerControl>();

            // Taps are switched on only after the managers have been looked up once.
            EnableRowTap = true;
        }

        /// <summary>
        /// Works from the tapped cell's text: the facility whose key it holds is
        /// the one teleported to.
        /// </summary>
        public sealed override void OnRowTapped(string cellValue)
        {
            // Empty cells are ignored, so a blank key can never match a facility.
            if (string.IsNullOrEmpty(cellValue)) return;
            if (!TryResolveManagers()) return;

            // The name cell holds the facility key, the facility's first tag.
            var target = Manager.FacilitiesSnapshot()
                .Where(go => go != null)
                .FirstOrDefault(go =>
                {
                    // Only the first tag is compared; a facility whose alias equals the cell is
                    // not matched.
                    var facility = go.GetComponent<GenericFacilityControl>();
                    return facility != null && facility.Tags != null
                        && facility.Tags.Length > 0 && facility.Tags[0] == cellValue;
                });
            // If no facility carries the key any more, the tap does nothing.
            if (target != null) Teleport(target);
        }

        /// <summary>
        /// Teleports to the facility currently carrying the given key.
        /// </summary>
        protected void TeleportToKey(string facilityKey)
        {
            if (!TryResolveManagers()) return;
            if (Manager.TryGetFacility(facilityKey, out var facility) && facility != null)
                Teleport(facility);
        }

        /// <summary>
        /// Looks up only the managers still missing, and gives up if either cannot be found.
        /// </summary>
        bool TryResolveManagers()
        {
            if (AvatarManager == null)
            {
                // Scene objects may arrive after this control's OnEnable has already run.
                AvatarManager = this.GetSingleInstanceComponent<AvatarManagerControl>();
                if (AvatarManager == null) return false;
            }
            if (Manager == null)
            {
                Manager = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>();
                if (Manager == null) return false;
            }
            return true;
        }

        void Teleport(GameObject facility)
        {
            var control = facility.GetComponent<GenericFacilityControl>();
            // Lands on the facility's entry target when it has one, otherwise at the facility
            // itself.
            var target = control != null && control.EntryTeleportTarget != null
                ? control.EntryTeleportTarget
                : facility.transform;
            AvatarManager.Teleport(target);
        }
    }
}
