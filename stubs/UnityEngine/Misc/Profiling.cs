// Stand-in for UnityEngine.Profiling (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    // Keeps the stack of open samples; nothing is measured.
    public static class Profiler
    {
        static readonly Stack<string> samples = new Stack<string>();

        public static void BeginSample(string name)
        {
            samples.Push(name);
        }

        public static void EndSample()
        {
            if (samples.Count > 0)
            {
                samples.Pop();
            }
        }
    }
}
