using System;
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Audio
{
    // Plays the game's sound effects by name. Each SFX event (sfxEvents, set in the scene) names a clip and its
    // volume; a one-shot plays on the first free source of a pool of AudioSources placed where the event happens,
    // following the given object while it plays. Looped sounds get their own source on their object. The final
    // volume of a sound is the event's volume times the manager's volume (the options' SFX volume).
    public class SFXManager : MonoBehaviour
    {
        [Serializable]
        public class SFXEvent
        {
            public string name;
            public AudioClip clip;
            public float volume = 1.0f;
        }

        public SFXEvent[] sfxEvents;
        public float volume = 1.0f;
        public int numSources = 16;

        AudioSource[] sources;
        Transform[] followed;
        int nextSource;
        readonly List<SFXLoopedSound> loopedSounds = new List<SFXLoopedSound>();
        readonly HashSet<string> missingEvents = new HashSet<string>();

        void Awake()
        {
            ObjectTracker.RegisterObject(this);
        }

        void OnDestroy()
        {
            ObjectTracker.UnregisterObject(this);
        }

        protected virtual void Start()
        {
            sources = new AudioSource[numSources];
            followed = new Transform[numSources];
            for (int i = 0; i < numSources; i++)
            {
                GameObject go = new GameObject("SFX Source " + i);
                go.transform.parent = transform;
                sources[i] = go.AddComponent<AudioSource>();
                sources[i].playOnAwake = false;
                sources[i].spatialBlend = 1.0f;
            }
        }

        public void TriggerSFXEvent(string eventName, Vector3 pos)
        {
            Play(eventName, pos, null);
        }

        public void TriggerSFXEvent(string eventName, Transform t)
        {
            Play(eventName, t.position, t);
        }

        // Plays where t is and follows go (the object making the sound)
        public void TriggerSFXEvent(string eventName, Transform t, GameObject go)
        {
            Play(eventName, t.position, go != null ? go.transform : t);
        }

        public SFXLoopedSound CreateLoopedSound(string eventName, GameObject go)
        {
            SFXEvent sfx = FindEvent(eventName);

            GameObject sourceGO = new GameObject("SFX Loop " + eventName);
            sourceGO.transform.parent = go.transform;
            sourceGO.transform.localPosition = Vector3.zero;

            AudioSource source = sourceGO.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 1.0f;
            source.clip = sfx != null ? sfx.clip : null;
            source.volume = (sfx != null ? sfx.volume : 1.0f) * volume;

            SFXLoopedSound sound = new SFXLoopedSound(source);
            loopedSounds.Add(sound);
            return sound;
        }

        public void PauseLoopedSounds()
        {
            loopedSounds.RemoveAll(s => s.Source == null);
            foreach (SFXLoopedSound sound in loopedSounds)
            {
                sound.Pause();
            }
        }

        public void ResumeLoopedSounds()
        {
            loopedSounds.RemoveAll(s => s.Source == null);
            foreach (SFXLoopedSound sound in loopedSounds)
            {
                sound.Resume();
            }
        }

        void Update()
        {
            for (int i = 0; i < sources.Length; i++)
            {
                if (followed[i] != null && sources[i].isPlaying)
                {
                    sources[i].transform.position = followed[i].position;
                }
            }
        }

        void Play(string eventName, Vector3 pos, Transform follow)
        {
            SFXEvent sfx = FindEvent(eventName);
            if (sfx == null)
            {
                return;
            }

            // First free source, else the one that started longest ago
            int index = nextSource;
            for (int i = 0; i < sources.Length; i++)
            {
                int candidate = (nextSource + i) % sources.Length;
                if (!sources[candidate].isPlaying)
                {
                    index = candidate;
                    break;
                }
            }
            nextSource = (index + 1) % sources.Length;

            AudioSource source = sources[index];
            followed[index] = follow;
            source.transform.position = pos;
            source.clip = sfx.clip;
            source.volume = sfx.volume * volume;
            source.Play();
        }

        SFXEvent FindEvent(string eventName)
        {
            foreach (SFXEvent sfx in sfxEvents)
            {
                if (sfx.name == eventName)
                {
                    return sfx;
                }
            }

            // Warn once per missing event
            if (missingEvents.Add(eventName))
            {
                Logger.LogWarningFormat("SFX event not found: {0}", eventName);
            }
            return null;
        }
    }
}
