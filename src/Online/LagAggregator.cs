/*
 * Keeps a rolling window of the last five lag samples, along with their average, minimum and
 * maximum.
 */
using Shared;
using UnityEngine;

namespace Online
{
    public class LagAggregator
    {
        public const int Size = 5;

        private int nextIndex;
        /// <summary>
        /// Seeded with 0.1 so the statistics exist before any sample arrives. Adding 0.3 first
        /// gives avg 0.14, min 0.1 and max 0.3.
        /// </summary>
        private float[] lastLags = new float[] { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f };
        private float avg = 0.1f;
        private float max = 0.1f;
        private float min = 0.1f;

        public float Avg
        {
            get
            {
                return avg;
            }
        }

        public float Max
        {
            get
            {
                return max;
            }
        }

        public float Min
        {
            get
            {
                return min;
            }
        }

        public void AddLag(float lag)
        {
            // Overwrites the oldest slot, then recomputes all three statistics over the whole
            // window.
            lastLags[nextIndex] = lag;
            nextIndex = (nextIndex + 1) % Size;

            avg = lastLags[0];
            min = avg;
            max = avg;

            for (int i = 1; i < Size; ++i)
            {
                float l = lastLags[i];
                avg += l;
                min = Mathf.Min(min, l);
                max = Mathf.Max(max, l);
            }
            avg *= 1.0f / Size;
        }
    }
}
