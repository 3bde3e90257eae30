/*
 * Shows one interface from a list and blends a mixing camera toward the child camera with the same
 * index. SelectInterface queues its work through PendingActionsControl. The queued action
 * activates the chosen interface, hides the rest, stores a target weight of 1 or 0 for each index,
 * and starts one weight-lerping coroutine per index. Running coroutines read the shared target
 * dictionary every frame, so a later selection redirects them.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using IF.Unity.Engine.Scripts;


namespace Scenes.Lobby.Scripts
{
    [RequireComponent(typeof(PendingActionsControl))]
    public class CutsceneInterfaceSelectorControl : StrictMonoBehaviour
    {
        public int InitialInterface = 1;
        public List<GameObject> Interfaces = new List<GameObject>();
        public CinemachineMixingCamera CutsceneCamera;
        public float CutsceneTransitionRate = 0.5f;

        private readonly ConcurrentDictionary<int, int> _targetWeights = new ConcurrentDictionary<int, int>();
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();
        private PendingActionsControl _pendingActions;

        protected override void Awake()
        {
            base.Awake();

            // Reuses an existing PendingActionsControl or adds one, so _pendingActions is set
            // before Start calls SelectInterface.
            if (!TryGetComponent(out _pendingActions))
            {
                _pendingActions = gameObject.AddComponent<PendingActionsControl>();
            }
        }

        protected override void Start()
        {
            SelectInterface(InitialInterface);
        }

        public void SelectInterface(int index)
        {
            // Must be called on the main thread
            _pendingActions.Enqueue(
                () =>
                {
                    for (int i = 0; i < Interfaces.Count; i++)
                    {
                        // An index outside 0..Count-1 leaves every interface hidden with target
                        // weight 0.
                        if (index == i)
                        {
                            Interfaces[i].SetActive(true);
                            _targetWeights[i] = 1;
                        }
                        else
                        {
                            Interfaces[i].SetActive(false);
                            _targetWeights[i] = 0;
                        }

                        // Each selection starts a fresh coroutine per index, and earlier ones may
                        // still be running on the same index.
                        _ = StartCoroutine(LerpCameraWeight(i));
                    }
                });

            return;
        }

        private IEnumerator LerpCameraWeight(int i)
        {
            while (!Mathf.Approximately(CutsceneCamera.GetWeight(i), _targetWeights[i]))
            {
                // The lerp factor is CutsceneTransitionRate plus the frame time: 0.5 + 0.016 =
                // 0.516, so a weight goes from 0 to 0.516, then to about 0.766. Mathf.Lerp clamps
                // the factor to 1, so a rate of 1 or more jumps straight to the target.
                CutsceneCamera.SetWeight(i, Mathf.Lerp(CutsceneCamera.GetWeight(i), _targetWeights[i], CutsceneTransitionRate + Time.deltaTime));

                yield return _waitEndOfFrame;
            }
        }
    }
}
