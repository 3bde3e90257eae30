/*
 * Forces a full garbage collection once no key or scroll input has arrived for IdleTimeoutSeconds,
 * checking every 30 seconds; Update keeps the idle timer, and the coroutine started in Awake only
 * reads it.
 */
using System.Collections;
using IF.Unity.Threading.Tasks.Scripts;
using UnityEngine;
namespace ToLibrary.Scripts
{
    public class IdleGarbageCollector : MonoBehaviour
    {
        [Range(-1, 300)]
        public int IdleTimeoutSeconds = 60;
        private float _timeOutTimer = 0;
        /// <summary>
        /// One cached wait instruction, returned on every pass instead of building a new one each
        /// time.
        /// </summary>
        private readonly YieldInstruction _waitThirtySeconds = new WaitForSeconds(30);
        void Awake()
        {
            StartCoroutine(CollectGarbage());
        }
        private IEnumerator CollectGarbage()
        {
            return this.WhileApplicationPlaying(() =>
            {
                // The timer never goes below zero, so with -1 every check passes and collection
                // runs every 30 seconds.
                if (_timeOutTimer > IdleTimeoutSeconds)
                {
                    Debug.Log("Forcing memory clean up");
                    System.GC.Collect();
                }
                return _waitThirtySeconds;
            });
        }
        void Update()
        {
            _timeOutTimer += Time.deltaTime;
            // Input.anyKey also covers mouse buttons, but mouse movement alone does not reset the
            // timer.
            if (Input.anyKey || Input.mouseScrollDelta.magnitude > 0)
            {
                _timeOutTimer = 0;
            }
        }
    }
}
