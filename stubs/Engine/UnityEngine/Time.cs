// Stand-in for UnityEngine.Time: one clock moved on by Frames.Play (scaled and unscaled time are the same).
namespace UnityEngine
{
    public static class Time
    {
        private static double s_time;
        private static float s_deltaTime;
        private static int s_frameCount;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float deltaTime => s_deltaTime;
        public static float unscaledTime => (float)s_time;
        public static float unscaledDeltaTime => s_deltaTime;
        public static int frameCount => s_frameCount;

        internal static void Advance(float seconds)
        {
            s_time += seconds;
            // Stored uncapped, unlike Unity, where deltaTime never exceeds Time.maximumDeltaTime.
            s_deltaTime = seconds;
            s_frameCount++;
        }

        internal static void Reset()
        {
            s_time = 0;
            s_deltaTime = 0f;
            s_frameCount = 0;
        }
    }
}
