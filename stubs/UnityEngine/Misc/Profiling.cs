// Stand-in for UnityEngine.Profiling (Unity engine is not rebuilt; see README).
namespace UnityEngine.Profiling
{
    // Samples mark code for Unity's profiler window; nothing is measured here.
    public static class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}
