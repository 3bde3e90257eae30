/*
 * Moves a spline dolly camera to a path position and shows the interface at that position.
 * SelectInterface sets the dolly position at once. It then queues an action that hides all active
 * interfaces and shows the one whose index is the rounded dolly position. The dolly is looked up
 * in Start, so SelectInterface needs Start to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using IF.Unity.Engine.Scripts;

namespace Scenes.Lobby.Scripts
{
    [RequireComponent(typeof(PendingActionsControl))]
    public class DollyDrivenInterfaceSelectorControl : StrictMonoBehaviour
    {
        public int InitialPathPosition = 1;
        public List<GameObject> Interfaces = new List<GameObject>();
        public CinemachineCamera Camera;

        private CinemachineSplineDolly _dolly;
        private PendingActionsControl _pendingActions;

        protected override void Awake()
        {
            base.Awake();

            if (!TryGetComponent(out _pendingActions))
            {
                _pendingActions = gameObject.AddComponent<PendingActionsControl>();
            }
        }

        protected override void Start()
        {
            _dolly = Camera.GetComponent<CinemachineSplineDolly>();

            SelectInterface(InitialPathPosition);
        }

        public void SelectInterface(int index)
        {
            _dolly.CameraPosition = index;

            _pendingActions.Enqueue(
                () =>
                {
                    Interfaces.Where(ui => ui.activeSelf).ToList().ForEach(ui => ui.SetActive(false));

                    // The position is read when the queued action runs. Math.Round rounds halves
                    // to even, so 2.5 gives 2 and 3.5 gives 4.
                    int i = Convert.ToInt32(Math.Round(_dolly.CameraPosition));

                    // A position past the end of the list leaves every interface hidden.
                    if (i >= Interfaces.Count)
                    {
                        return;
                    }

                    Interfaces[i].SetActive(true);
                });
        }
    }
}
