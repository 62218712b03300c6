// Stand-in for Unity's UnityEngine.Time: the clock advanced by UnityHost.Frame (simulated, deterministic).
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float time { get; internal set; }

        // Seconds of simulated time since UnityHost.Reset (sum of the frames' deltaTime).
        public static float realtimeSinceStartup { get; internal set; }

        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
            realtimeSinceStartup += dt;
        }
    }
}
