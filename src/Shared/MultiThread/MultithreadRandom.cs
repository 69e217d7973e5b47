using System.Threading;

namespace Shared.MultiThread
{
    // Random generator owned by its user (no shared state, so any thread can own one). SplitMix64: Seed is the whole
    // state, so saving Seed and setting it back later repeats the same values from that point.
    public class MultithreadRandom
    {
        // Seeds of the generators made without one: each gets the next value of this sequence
        static long lastDefaultSeed = 0x5DEECE66DL;

        ulong state;

        public ulong Seed
        {
            get { return state; }
            set { state = value; }
        }

        // Uniform in [0, 1)
        public float Next { get { return (NextBits() >> 40) * (1.0f / (1 << 24)); } }

        // Any int, negative ones included
        public int NextInt { get { return (int)(NextBits() >> 32); } }

        public MultithreadRandom()
        {
            state = (ulong)Interlocked.Add(ref lastDefaultSeed, unchecked((long)0x9E3779B97F4A7C15UL));
        }

        public MultithreadRandom(int seed)
        {
            state = (ulong)seed;
        }

        // Uniform in [min, max)
        public float Range(float min, float max)
        {
            return min + Next * (max - min);
        }

        // Uniform in [0, max); 0 when max <= 0
        public int Range(int max)
        {
            if (max <= 0)
            {
                return 0;
            }
            return (int)(((NextBits() >> 32) * (ulong)max) >> 32);
        }

        // Uniform in [min, max), like UnityEngine.Random.Range for ints; min when max <= min
        public int Range(int min, int max)
        {
            return min + Range(max - min);
        }

        ulong NextBits()
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
