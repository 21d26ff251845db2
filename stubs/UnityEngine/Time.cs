// Stand-in for UnityEngine.Time (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>
    /// Game clocks, advanced only by <see cref="PlayerLoopStandIn.Step"/>: scaled time by deltaTime *
    /// timeScale, unscaled and "real" time by the raw step. The stand-in's real time is the driver's clock.
    /// </summary>
    public static class Time
    {
        private static float s_timeScale = 1f;
        private static float s_fixedDeltaTime = 0.02f;

        /// <summary>Scaled seconds since start (the fixed clock during FixedUpdate).</summary>
        public static float time { get; internal set; }

        /// <summary>Scaled seconds of the current frame (the fixed step during FixedUpdate).</summary>
        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        internal static float fixedTime { get; set; }

        public static int frameCount { get; internal set; }

        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        public static double realtimeSinceStartupAsDouble { get; internal set; }

        public static float fixedDeltaTime
        {
            get => s_fixedDeltaTime;
            set => s_fixedDeltaTime = value > 0.0001f ? value : 0.0001f;
        }

        public static float timeScale
        {
            get => s_timeScale;
            set => s_timeScale = value < 0f ? 0f : value;
        }
    }
}
