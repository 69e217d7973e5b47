// Stand-in for UnityEngine's Time (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    // The player's clocks, advanced by Engine.Frame; inside a fixed step deltaTime/time are the fixed ones.
    public static class Time
    {
        internal static double timeD;
        internal static double fixedTimeD;
        internal static double unscaledTimeD;
        internal static double levelLoadTimeD;
        internal static float frameDelta;
        internal static float unscaledDelta;
        internal static bool inFixedStep;

        public static float time
        {
            get { return (float)(inFixedStep ? fixedTimeD : timeD); }
        }

        public static float deltaTime
        {
            get { return inFixedStep ? fixedDeltaTime : frameDelta; }
        }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale { get; set; } = 1f;

        public static float unscaledDeltaTime
        {
            get { return unscaledDelta; }
        }

        public static float realtimeSinceStartup
        {
            get { return (float)unscaledTimeD; }
        }

        public static float timeSinceLevelLoad
        {
            get { return (float)System.Math.Max(0.0, (inFixedStep ? fixedTimeD : timeD) - levelLoadTimeD); }
        }

        public static int frameCount { get; internal set; }
    }
}
