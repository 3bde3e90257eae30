/*
 * Preallocated yield instructions for coroutines. Repeated waits can reuse one object instead of
 * allocating a new one each time.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public static class WaitConstants
    {
        /// <summary>
        /// These WaitForSeconds instances count scaled game time, so changing Time.timeScale
        /// stretches or shrinks them.
        /// </summary>
        public static readonly YieldInstruction NoWait = new WaitForSeconds(0);
        /// <summary>
        /// Resumes after the frame has been rendered, not after a fixed time.
        /// </summary>
        public static readonly YieldInstruction WaitForEndOfFrame = new WaitForEndOfFrame();
        public static readonly YieldInstruction WaitOneSecond = new WaitForSeconds(1);
        public static readonly YieldInstruction WaitOneHalfSecond = new WaitForSeconds(0.5F);
        public static readonly YieldInstruction WaitOneQuarterSecond = new WaitForSeconds(0.25F);
        public  static readonly YieldInstruction WaitFiveSeconds = new WaitForSeconds(5);
        public static readonly YieldInstruction WaitOneMinute = new WaitForSeconds(60);
        public  static readonly YieldInstruction WaitFiveMinutes = new WaitForSeconds(300);
    }
}
