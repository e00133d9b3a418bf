// Stand-in for the Unity engine: Time. With captureFramerate set, every frame advances a fixed step and
// frames run as fast as they can; otherwise the real clock drives the frame time.
namespace UnityEngine
{
    public static class Time
    {
        static float scale = 1f;
        static double lastReal;
        static bool first = true;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeSinceLevelLoad => time - levelLoadTime;
        internal static float levelLoadTime;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Engine.clock.Elapsed.TotalSeconds;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Equals deltaTime in this stub. Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime
        {
            get => captureFramerate > 0 ? 1f / captureFramerate : 0f;
            // Rounds to a whole frame rate here, so 0.03 becomes 33 and reads back as about
            // 0.0303. Unity keeps the float as set.
            set => captureFramerate = value > 0 ? Mathf.RoundToInt(1f / value) : 0;
        }

        public static float timeScale
        {
            get => scale;
            set
            {
                if (value < 0f) { Debug.LogError("Time.timeScale is out of range. The value must be non-negative."); return; }
                scale = value;
            }
        }

        internal static void ResetClock()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0; scale = 1f; captureFramerate = 0; first = true; levelLoadTime = 0f;
            maximumDeltaTime = 1f / 3f;
        }

        internal static void Advance()
        {
            double now = Engine.clock.Elapsed.TotalSeconds;
            float dt;
            if (captureFramerate > 0) dt = 1f / captureFramerate;
            else dt = first ? 0.02f : (float)(now - lastReal);
            first = false;
            lastReal = now;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = Mathf.Min(dt, maximumDeltaTime) * scale;
            time += deltaTime;
        }
    }
}
