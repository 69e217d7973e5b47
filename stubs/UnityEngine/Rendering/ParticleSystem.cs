// Stand-in for UnityEngine's ParticleSystem (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    // Play state and a particle array the code sets and reads; it emits nothing by itself (no renderer, no emitter
    // shapes). Simulate moves and ages the particles it holds.
    public sealed class ParticleSystem : Component
    {
        [SerializeField] private int m_MaxParticles = 1000;
        [SerializeField] private Color m_StartColor = Color.white;
        private Particle[] m_Particles = new Particle[0];
        private int m_Count;
        private bool m_Playing;
        private bool m_Emitting;

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public int maxParticles
            {
                get { return m_System.m_MaxParticles; }
            }
        }

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public Color startColor
        {
            get { return m_StartColor; }
            set { m_StartColor = value; }
        }

        public bool isPlaying
        {
            get { return m_Playing; }
        }

        public bool isEmitting
        {
            get { return m_Emitting; }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_Playing = true;
                ps.m_Emitting = true;
            }
        }

        // StopEmitting lets the live particles finish (still playing while there are some); the other also clears them.
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.m_Count = 0;
                }
                ps.m_Playing = ps.m_Count > 0;
            }
        }

        // Still emitting or holding live particles.
        public bool IsAlive(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.m_Emitting || ps.m_Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Advances the held particles by t seconds (restart clears them first) and leaves the system paused, as Unity does.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (restart)
                {
                    ps.m_Count = 0;
                }
                int alive = 0;
                for (int i = 0; i < ps.m_Count; i++)
                {
                    Particle p = ps.m_Particles[i];
                    p.remainingLifetime -= t;
                    if (p.remainingLifetime > 0f)
                    {
                        p.position += p.velocity * t;
                        ps.m_Particles[alive++] = p;
                    }
                }
                ps.m_Count = alive;
                ps.m_Playing = false;
                ps.m_Emitting = false;
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(m_Count, particles.Length);
            Array.Copy(m_Particles, particles, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_Count = Math.Min(Math.Min(size, particles.Length), m_MaxParticles);
            if (m_Particles.Length < m_Count)
            {
                m_Particles = new Particle[m_Count];
            }
            Array.Copy(particles, m_Particles, m_Count);
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[] { this };
        }
    }
}
