/*
 * Enables listed objects and scripts after a delay. Start launches a coroutine, Update adds each
 * frame's deltaTime to a shared counter, and the coroutine checks that counter once per second
 * until it reaches TimeBeforeEnable, then enables both lists and ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public class DelayedEnableControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        private static readonly YieldInstruction WaitOneSecond = new WaitForSeconds(1);
        public float TimeBeforeEnable = 1f;
        public List<GameObject> ObjectsToDelayEnable = new List<GameObject>();
        public List<MonoBehaviour> ScriptsToDelayEnable = new List<MonoBehaviour>();

        private float _timeSinceStart = 0;

        protected override void Start()
        {
            StartCoroutine(BackgroundUpdater());
            _timeSinceStart = 0;
        }

        public void Update()
        {
            _timeSinceStart += Time.deltaTime;
        }

        private IEnumerator BackgroundUpdater()
        {
            while (Application.isPlaying && EnabledEx)
            {
                // The counter is checked only once a second, so with TimeBeforeEnable at 1.5 the
                // lists are enabled at about two seconds, not 1.5.
                while (_timeSinceStart < TimeBeforeEnable)
                    yield return WaitOneSecond;

                ObjectsToDelayEnable
                    .ForEach(o => o.SetActive(true));

                ScriptsToDelayEnable
                    .ForEach(o => o.enabled = true);

                yield break;
            }
        }
    }
}
