/*
 * Drives one looping engine sample across an RPM band. RPM is normalised into 0..1 within
 * minRevs..maxRevs, and that value is looked up on a volume curve and a pitch curve. Init must run
 * before Update: it creates the AudioSource on the shared engine object, picks 2D sound for local
 * players and 3D sound for others, and rescales both curves so their keys fit 0..1. Update then
 * plays, retunes or pauses the source each frame, and it reads the owner's Volume each time.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

using Shared.Inputs;
using Shared.Maths;
using Shared.Vehicle;

[Serializable]
public class RaceCarEngineSlabAudio
{
    public AudioClip clip;

    public float minRevs = 1000.0f;
    public float maxRevs = 2500.0f;

    /// <summary>
    /// Curves are evaluated at normalised RPM 0..1. EncloseCurve moves keys into that range during
    /// Init.
    /// </summary>
    public AnimationCurve volumeVsRevs = AnimationCurve.Constant(0.0f, 1.0f, 1.0f);
    public AnimationCurve pitchVsRevs = AnimationCurve.Constant(0.0f, 1.0f, 1.0f);

    private AudioSource source;
    private RaceCarAudio carAudio;
    private bool isLocalPlayer;

    //----

    public void Init(GameObject engineAudioObj, RaceCarAudio carAudio)
    {
        this.carAudio = carAudio;

        source = engineAudioObj.AddComponent<AudioSource>();
        source.clip = clip;
        // The source starts at volume 0. Update decides whether it actually plays.
        source.playOnAwake = true;
        source.loop = true;
        source.volume = 0.0f;
        source.outputAudioMixerGroup = carAudio.engineAudioMixer;
        source.pitch = 1.0f;
        source.dopplerLevel = 0.0f;

        // Outside play mode, the car's input type is not consulted and the slab is set up as a
        // local player's.
        if (Application.isPlaying)
            isLocalPlayer = GamepadInputs.IsLocalPlayer(carAudio.Car.InputType);
        else
            isLocalPlayer = true;

        // Local players hear the engine as 2D sound. Other cars use full 3D positioning with a
        // shorter audible range.
        source.spatialBlend = (isLocalPlayer ? 0.0f : 1.0f);
        source.rolloffMode = (isLocalPlayer ? AudioRolloffMode.Linear : AudioRolloffMode.Linear);
        source.maxDistance = (isLocalPlayer ? 200.0f : 50.0f); // @NOTE: Should not be greater than listener's min distance
        source.minDistance = (isLocalPlayer ? 10.0f : 5.0f);

        EncloseCurve(volumeVsRevs);
        EncloseCurve(pitchVsRevs);
    }

    void EncloseCurve(AnimationCurve curve)
    {
        if (curve.length == 0)
            return;

        // A single key is only clamped into 0..1. Since a one-key curve is flat, only its position
        // changes.
        if (curve.length == 1)
        {
            // Keys must be copied out, edited and assigned back, because AnimationCurve.keys
            // returns a copy.
            Keyframe[] singleKeys = curve.keys;
            var key = singleKeys[0];
            key.time = Mathf.Clamp01(key.time);

            singleKeys[0] = key;
            curve.keys = singleKeys;
        }
        else
        {
            float startTime = curve.keys[0].time;
            float endTime = curve.keys[0].time;

            for (int i = 1; i < curve.length; ++i)
            {
                Keyframe key = curve[i];

                startTime = Mathf.Min(startTime, key.time);
                endTime = Mathf.Max(endTime, key.time);
            }

            // The curve is rescaled only when a key lies outside 0..1. Then the whole curve is
            // stretched so the earliest key lands at 0 and the latest at 1. Example: keys at 0.2
            // and 1.5 become 0 and 1, and a key at 0.85 becomes 0.5.
            if (startTime < 0.0f || startTime > 1.0f || endTime < 0.0f || endTime > 1.0f)
            {
                float timeRange = endTime - startTime;
                float inCurveTimeScale = 1.0f / timeRange;
                float inCurveTimeBias = -startTime;

                Keyframe[] keys = curve.keys;

                for (int i = 0; i < keys.Length; ++i)
                {
                    Keyframe key = keys[i];

                    key.time = (inCurveTimeBias + key.time) * inCurveTimeScale;

                    keys[i] = key;
                }

                curve.keys = keys;
            }
        }
    }

    public void ShutDown()
    {
        source = null;
    }

    public void Update(float engineRevs)
    {
        // Example: minRevs 1000, maxRevs 2500 and 1750 RPM give 0.5. Revs outside the band clamp
        // to 0 or 1, so the slab holds its curve's end values there.
        float normRpm = Mathf.Clamp01((engineRevs - minRevs) / (maxRevs - minRevs));

        float volume = volumeVsRevs.Evaluate(normRpm) * carAudio.Volume;

        // The clip is paused rather than stopped when the curve reaches 0, which keeps the loop's
        // position for when revs return to the band.
        if (volume > 0.0f)
        {
            if (!source.isPlaying)
                source.Play();

            float pitch = pitchVsRevs.Evaluate(normRpm);
            source.volume = volume;
            source.pitch = pitch;
        }
        else
        {
            source.volume = 0.0f; // just in case
            source.Pause();
        }
    }

    public float GetVolumeAtRPM(float engineRevs)
    {
        float normRpm = Mathf.Clamp01((engineRevs - minRevs) / (maxRevs - minRevs));
        // Unlike Update, these lookups ignore the owner's Volume and return the raw curve values.
        return volumeVsRevs.Evaluate(normRpm);
    }

    public float GetPitchAtRPM(float engineRevs)
    {
        float normRpm = Mathf.Clamp01((engineRevs - minRevs) / (maxRevs - minRevs));
        return pitchVsRevs.Evaluate(normRpm);
    }

    public void Pause()
    {
        if (source != null)
            source.Pause();
    }

    public void Resume()
    {
        // Matches Update, which leaves volume at 0 when paused for silence, so a silent slab is
        // not restarted here.
        if (source != null && source.volume > 0.0f)
            source.Play();
    }
}
