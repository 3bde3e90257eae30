// Stand-in for the Unity engine: Time advancing by a fixed step each frame (real time from a clock).
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Time moves forward only by the step given to BeginFrame, scaled by timeScale. Unlike Unity,
    /// smoothDeltaTime, fixedTime and timeSinceLevelLoad just echo deltaTime or time, and
    /// inFixedTimeStep is always false.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; private set; }
        public static float fixedTime => time;
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => (float)Engine.Realtime;
        public static double realtimeSinceStartupAsDouble => Engine.Realtime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static bool inFixedTimeStep => false;

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = 0f;
            timeAsDouble = unscaledTimeAsDouble = 0;
            frameCount = 0;
            timeScale = 1f;
        }

        internal static void BeginFrame(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledTimeAsDouble += step;
            timeAsDouble += deltaTime;
        }

        internal static void EndFrame() { }
    }
}
