/*
 * Switches between lobby interfaces by showing one GameObject from the list and blending a
 * Cinemachine mixing camera toward the child weight with the same index. SelectInterface queues
 * its work through AddUpdateAction; that pass stores a target of 1 or 0 per index in
 * _targetWeights and starts one coroutine per index, which steps that camera weight toward its
 * target. List positions are assumed to line up with the mixing camera's weight slots.
 */
#nullable enable
namespace Scenes.Lobby.Scripts
{
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using IF.Unity.Engine.Scripts;
    using Unity.Cinemachine;
    using UnityEngine;

    public class CutsceneInterfaceSelectorControl : StrictMonoBehaviour
    {
        public int InitialInterface = 1;
        public List<GameObject> Interfaces = new();

        public CinemachineMixingCamera CutsceneCamera = null!;
        public float CutsceneTransitionRate = 0.5f;

        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();
        /// <summary>
        /// Shared between SelectInterface and the coroutines; each coroutine reads its entry on
        /// every step, so a later selection also retargets a blend that is still running.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> _targetWeights = new();

        protected override void Start()
        {
            this.SelectInterface(this.InitialInterface);
        }

        public void SelectInterface(int index)
        {
            this.AddUpdateAction(() =>
            {
                for (var i = 0; i < this.Interfaces.Count; i++)
                {
                    if (index == i)
                    {
                        this.Interfaces[i].SetActive(true);
                        this._targetWeights[i] = 1;
                    }
                    else
                    {
                        this.Interfaces[i].SetActive(false);
                        this._targetWeights[i] = 0;
                    }

                    this.StartCoroutine(this.LerpCameraWeight(i));
                }
            });
        }

        private IEnumerator LerpCameraWeight(int i)
        {
            while (!Mathf.Approximately(
                       this.CutsceneCamera.GetWeight(i),
                       this._targetWeights[i]
                   ))
            {
                // The factor is CutsceneTransitionRate plus frame time: with 0.5 and a 0.016 s
                // frame, each step closes about 51.6% of the remaining gap, and Lerp clamps any
                // factor above 1.
                this.CutsceneCamera.SetWeight(i, Mathf.Lerp(
                    this.CutsceneCamera.GetWeight(i),
                    this._targetWeights[i],
                    this.CutsceneTransitionRate + Time.deltaTime
                ));

                yield return this._waitEndOfFrame;
            }
        }
    }
}
