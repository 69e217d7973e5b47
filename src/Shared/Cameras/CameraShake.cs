using System.Collections.Generic;
using UnityEngine;

namespace Shared.Cameras
{
    // Camera shake made of named channels, each playing one shake event at a time: its intensity fades in, holds for
    // a duration and fades out. Offset is the sum of the channels' smooth noise, scaled by their current intensity.
    public class CameraShake : MonoBehaviour
    {
        // Offset (in metres) of a shake of intensity 1, and how fast the noise changes
        public float maxOffset = 0.3f;
        public float frequency = 15.0f;

        class ShakeChannel
        {
            public string name;
            public float intensity;
            public float fadeIn;
            public float duration;
            public float fadeOut;
            public float timer;
            public bool playing;

            public float CurrentIntensity
            {
                get
                {
                    if (!playing)
                    {
                        return 0.0f;
                    }
                    if (timer < fadeIn)
                    {
                        return intensity * timer / fadeIn;
                    }
                    if (timer < fadeIn + duration)
                    {
                        return intensity;
                    }
                    if (timer < fadeIn + duration + fadeOut)
                    {
                        return intensity * (1.0f - (timer - fadeIn - duration) / fadeOut);
                    }
                    return 0.0f;
                }
            }
        }

        readonly List<ShakeChannel> channels = new List<ShakeChannel>();
        Vector3 offset;
        float noiseTime;

        public Vector3 Offset { get { return offset; } }

        // Returns the index of the channel with that name, creating it if needed
        public int DefineChannel(string name)
        {
            for (int i = 0; i < channels.Count; i++)
            {
                if (channels[i].name == name)
                {
                    return i;
                }
            }

            ShakeChannel channel = new ShakeChannel();
            channel.name = name;
            channels.Add(channel);
            return channels.Count - 1;
        }

        public void AddShakeEvent(string channel, float intensity, float fadeIn, float duration, float fadeOut)
        {
            AddShakeEvent(DefineChannel(channel), intensity, fadeIn, duration, fadeOut);
        }

        // A new event replaces the channel's current one unless that one is shaking harder right now
        public void AddShakeEvent(int channel, float intensity, float fadeIn, float duration, float fadeOut)
        {
            ShakeChannel c = channels[channel];
            if (c.CurrentIntensity > intensity)
            {
                return;
            }

            c.intensity = intensity;
            c.fadeIn = fadeIn;
            c.duration = duration;
            c.fadeOut = fadeOut;
            c.timer = 0.0f;
            c.playing = true;
        }

        // Stops every shake at once
        public void Reset()
        {
            foreach (ShakeChannel c in channels)
            {
                c.playing = false;
            }
            offset = Vector3.zero;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            noiseTime += dt * frequency;

            offset = Vector3.zero;
            for (int i = 0; i < channels.Count; i++)
            {
                ShakeChannel c = channels[i];
                if (!c.playing)
                {
                    continue;
                }

                c.timer += dt;
                float currIntensity = c.CurrentIntensity;
                if (c.timer >= c.fadeIn + c.duration + c.fadeOut)
                {
                    c.playing = false;
                }

                // Each channel and axis reads its own row of the noise, centred on 0 (rows between the lattice
                // lines, where Perlin noise is always 0.5)
                float row = 10.0f * i + 0.5f;
                Vector3 noise = new Vector3(
                    Mathf.PerlinNoise(noiseTime, row) - 0.5f,
                    Mathf.PerlinNoise(noiseTime, row + 3.25f) - 0.5f,
                    Mathf.PerlinNoise(noiseTime, row + 6.75f) - 0.5f);
                offset += 2.0f * maxOffset * currIntensity * noise;
            }
        }
    }
}
