/*
 * Selects a lobby interface by moving a Cinemachine spline dolly's camera position to the given
 * index, then, in a queued update action, hiding every active interface and showing only the one
 * whose list index matches the rounded dolly position.
 */
#nullable enable
namespace Scenes.Lobby.Scripts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IF.Unity.Engine.Scripts;
    using Unity.Cinemachine;
    using UnityEngine;

    public class DollyDrivenInterfaceSelectorControl : StrictMonoBehaviour
    {
        public int InitialPathPosition = 1;

        public List<GameObject> Interfaces = new();

        public CinemachineCamera Camera = null!;
        private CinemachineSplineDolly _dolly = null!;

        protected override void Start()
        {
            this._dolly = this.Camera.GetComponent<CinemachineSplineDolly>();
            this.SelectInterface(this.InitialPathPosition);
        }

        public void SelectInterface(int index)
        {
            this._dolly.CameraPosition = index;

            this.AddUpdateAction(() =>
            {
                this.Interfaces.Where(ui => ui.activeSelf).ToList()
                    .ForEach(ui => ui.SetActive(false));

                // Math.Round rounds halves to even by default, so 1.6 becomes 2 and 2.5 also
                // becomes 2.
                var pathIndex = Convert.ToInt32(Math.Round(this._dolly.CameraPosition));

                // A position past the end of the list leaves every interface hidden.
                if (pathIndex >= this.Interfaces.Count)
                {
                    return;
                }

                this.Interfaces[pathIndex].SetActive(true);
            });
        }
    }
}
