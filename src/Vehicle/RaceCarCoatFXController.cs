/*
 * Drives one visual effect at a time on a car-coat mesh by swapping its material and animating
 * shader intensity and color values each frame. A Start call goes through ResetStateAndMaterial,
 * which records the effect, zeroes the shared timer, assigns the material and shows the mesh.
 * Update then advances the timer and dispatches on currEffect to the matching Update method. The
 * acquired effects share UpdateNotLoopedMat, a fixed-length ramp that hides the mesh and returns
 * to NoEffect when it finishes. Repair runs a three-phase timeline, and Shield loops until
 * FinishShieldFX or another Start call replaces it. Acquired effects cannot replace a running
 * Repair or Shield.
 */
using System;
using Shared.Maths;
using UnityEngine;

namespace Vehicle
{
    public class RaceCarCoatFXController : MonoBehaviour
    {
        /// <summary>
        /// Repair (0) and Shield (1) form the range that the acquired-effect Start methods test
        /// before starting. NoEffect is -1, so it falls outside that range.
        /// </summary>
        public enum EffectType
        {
            NoEffect = -1,
            Repair = 0,
            Shield = 1,
            BoostAcquired = 2,
            Ball8Acquired = 3,
            ShieldAcquired = 4,
            SpringTrapAcquired = 5,
            MissileAcquired = 6,
            RepairAcquired = 7,
            EMPAcquired = 8,
            MagnetAcquired = 9,

            Count
        }

        public EffectType CurrEffect
        {
            get { return currEffect; }
        }

        public MeshRenderer mesh;

        /// <summary>
        /// Single-value materials ramp _IntensityVal from minSingleVal to maxSingleVal.
        /// ResetStateAndMaterial also writes the low end of each range as the starting value.
        /// </summary>
        [Header("Generic Values")]
        public float minSingleVal = -0.1f;

        public float maxSingleVal = 1.1f;

        /// <summary>
        /// Materials with _MinIntensityVal are driven as a pair: the min property ramps from
        /// minDoubleMinVal to maxDoubleMinVal and the max property from minDoubleMaxVal to
        /// maxDoubleMaxVal, both over the same progress.
        /// </summary>
        public float minDoubleMinVal = -0.4f;
        public float maxDoubleMinVal = 1.1f;

        public float minDoubleMaxVal = -0.1f;
        public float maxDoubleMaxVal = 1.4f;

        /// <summary>
        /// Range of the looping shield wave that UpdateShieldFX writes to _IntensityVal.
        /// </summary>
        public float minMultiWaveVal = -0.25f;
        public float maxMultiWaveVal = 1.25f;

        [Header("Shield Effect")]
        public Material shieldMat;

        /// <summary>
        /// Length in seconds of one wave cycle at the starting speed; the cycle shortens as the
        /// speed factor grows.
        /// </summary>
        public float shieldValPeriod = 2f;

        [ColorUsage(true, true)]
        public Color shieldBgCol1 = new Color(0.032f, 0.064f, 0.064f);
        [ColorUsage(true, true)]
        public Color shieldBgCol2 = new Color(0.064f, 0.096f, 0.096f);

        /// <summary>
        /// Seconds over which the shield background moves from shieldBgCol2 to shieldBgCol1 at the
        /// start, and back again over the last part of shieldDuration.
        /// </summary>
        public float shieldColIniFadeDuration = 0.75f;
        public float shieldColEndFadeDuration = 0.75f;
        public Material shieldAcquiredMat;
        public float shieldAcquiredFXDuration = 1f;
        /// <summary>
        /// Speed multiplier that the shield wave reaches by the end of shieldDuration; it grows
        /// linearly from 1.
        /// </summary>
        public float shieldFinalTimeFactor = 2f;

        [Header("Boost Effect")]
        public Material boostMat;

        public float boostFXDuration = 1.5f;

        [Header("Ball 8 Acquired Effect")]
        public Material ball8AcquiredMat;

        public float ball8AcquiredDuration = 0.75f;

        [Header("Spring Trap Acquired Effect")]
        public Material springTrapAcquiredMat;

        public float springTrapFXDuration = 0.75f;

        [Header("Missile Acquired Effect")]
        public Material missileAcquiredMat;

        public float missileFXDuration = 0.75f;

        [Header("Repair Effect")]
        public Material repairAcquiredMat;

        public float repairAcquiredFXDuration = 0.75f;

        public Material repairMat;
        public InterpolationType repairColInterpType = InterpolationType.EaseOut;

        [ColorUsage(true, true)]
        public Color repairDefaultBgCol = new Color(0.01f, 0.095f, 0.04f);

        [ColorUsage(true, true)]
        public Color repairWhiteBgCol = new Color(0.5f, 1.25f, 0.9f);

        public float repairFXDuration = 2f;

        /// <summary>
        /// Repair timeline in seconds: fade in to the default color until
        /// repairFXTimeStartFadeToWhite, blend toward white until repairFXTimeEndFadeToWhite, then
        /// fade to black until repairFXDuration.
        /// </summary>
        public float repairFXTimeStartFadeToWhite = 1f;

        public float repairFXTimeEndFadeToWhite = 1.75f;

        public float repairFXMinVal = -0.4f;
        public float repairFXMaxVal = 1.4f;

        [Header("EMP Acquired Effect")]
        public Material empAcquiredMat;

        public float empAcquiredFXDuration = 0.75f;

        [Header("Magnet Acquired Effect")]
        public Material magnetAcquiredMat;

        public float magnetAcquiredFXDuration = 0.75f;

        // -------

        private EffectType currEffect = EffectType.NoEffect;
        private bool initialized;
        private System.Random random = new System.Random();

        /// <summary>
        /// Seconds since the current effect started; advanced every frame and reset to 0 whenever
        /// an effect starts or ends.
        /// </summary>
        private float timer;

        /// <summary>
        /// shieldDuration is overwritten by StartShieldFX and drives both the wave speed-up and the
        /// closing color fade in UpdateShieldFX.
        /// </summary>
        private float shieldDuration = 10f;
        private float shieldFadeInTime = 0.5f;
        private float shieldFadeOutTime = 1f;

        /// <summary>
        /// True when the current material exposes _MinIntensityVal; selects pair or single-value
        /// animation in UpdateNotLoopedMat.
        /// </summary>
        private bool currMatIsDouble = true;

        // Shader properties
        private int mainTexHash;

        private int intensityValHash;
        private int minIntensityValHash;
        private int maxIntensityValHash;
        private int baseShieldColorHash;

        // --------------------------------------------------------------------------

        // Use this for initialization
        void Start()
        {
            // ResetStateAndMaterial also calls Init, so a Start call arriving before this one
            // still finds the mesh and property IDs.
            Init();
        }

        // --------------------------------------------------------------------------

        // Update is called once per frame
        void Update()
        {
            // The timer keeps advancing under NoEffect; its value matters only after a Start call
            // resets it to 0.
            float elapsedTime = Time.deltaTime;
            timer += elapsedTime;

            // NoEffect matches no case, so nothing is written to the material while idle.
            switch (currEffect)
            {
                case EffectType.Repair:
                    UpdateRepairFX();
                    break;

                case EffectType.Shield:
                    UpdateShieldFX();
                    break;

                case EffectType.BoostAcquired:
                    UpdateBoostFX();
                    break;

                case EffectType.Ball8Acquired:
                    UpdateBall8FX();
                    break;

                case EffectType.ShieldAcquired:
                    UpdateShieldAcquiredFX();
                    break;

                case EffectType.SpringTrapAcquired:
                    UpdateSpringTrapFX();
                    break;

                case EffectType.MissileAcquired:
                    UpdateMissileFX();
                    break;

                case EffectType.RepairAcquired:
                    UpdateRepairAcquiredFX();
                    break;

                case EffectType.EMPAcquired:
                    UpdateEMPFX();
                    break;

                case EffectType.MagnetAcquired:
                    UpdateMagnetFX();
                    break;
            }
        }

        // -------

        private void Init()
        {
            if (initialized)
            {
                return;
            }

            // The fallback search includes inactive children.
            if (mesh == null)
            {
                mesh = GetComponentInChildren<MeshRenderer>(true);
            }

            // Property IDs are cached once so the per-frame SetFloat and SetColor calls avoid
            // string lookups.
            mainTexHash = Shader.PropertyToID("_MainTex");
            intensityValHash = Shader.PropertyToID("_IntensityVal");
            minIntensityValHash = Shader.PropertyToID("_MinIntensityVal");
            maxIntensityValHash = Shader.PropertyToID("_MaxIntensityVal");
            baseShieldColorHash = Shader.PropertyToID("_BaseShieldColor");

            initialized = true;
        }

        // -------

        private void ResetStateAndMaterial(EffectType effectType, Material mat)
        {
            if (!initialized)
            {
                Init();
            }

            // Starting any effect discards the previous one immediately and restarts the timer at
            // 0.
            currEffect = effectType;
            timer = 0;

            // Pair versus single animation is decided per material by whether it has
            // _MinIntensityVal.
            currMatIsDouble = mat.HasProperty(minIntensityValHash);

            mesh.gameObject.SetActive(true);
            mesh.material = mat;

            try
            {
                // All three properties are written whatever the material type, so the effect
                // begins at the low end of its range. A failure here is logged rather than thrown.
                mesh.material.SetFloat(minIntensityValHash, minDoubleMinVal);
                mesh.material.SetFloat(maxIntensityValHash, minDoubleMaxVal);

                mesh.material.SetFloat(intensityValHash, minSingleVal);
            }
            catch (Exception exp)
            {
                // Walks up to the root transform so the log line names the top-level object rather
                // than the coat child.
                Transform parent = transform;
                while (parent.parent != null)
                {
                    parent = parent.parent;
                }

                Logger.LogErrorFormat(LogChannels.Vehicles,
                    "Error in RaceCarCoatFX for {0}: {1}", parent.name, exp);
            }
        }

        // -------

        private void UpdateNotLoopedMat(float duration)
        {
            // Progress is clamped at 1. Example with duration 0.75 and timer 0.375: valProp is
            // 0.5, so with the default ranges a pair material gets min 0.35 and max 0.65, and a
            // single material gets 0.5.
            float valProp = Mathf.Min(timer / duration, 1f);

            if (currMatIsDouble)
            {
                float minIntensityVal = Mathf.Lerp(minDoubleMinVal, maxDoubleMinVal, valProp);
                float maxIntensityVal = Mathf.Lerp(minDoubleMaxVal, maxDoubleMaxVal, valProp);

                mesh.material.SetFloat(minIntensityValHash, minIntensityVal);
                mesh.material.SetFloat(maxIntensityValHash, maxIntensityVal);
            }
            else
            {
                float valueVal = Mathf.Lerp(minSingleVal, maxSingleVal, valProp);

                mesh.material.SetFloat(intensityValHash, valueVal);
            }

            // The final values have already been written on this frame; the effect then ends, the
            // timer resets and the mesh is hidden.
            if (timer >= duration)
            {
                currEffect = EffectType.NoEffect;
                timer = 0;
                mesh.gameObject.SetActive(false);
            }
        }

        // --------------------------------------------------

        public void StartShieldAcquiredFX()
        {
            // Only Repair (0) and Shield (1) fall in this range. Acquired effects may therefore
            // replace NoEffect or each other, but never a running Repair or Shield; every acquired
            // Start method below uses the same guard.
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.ShieldAcquired, shieldAcquiredMat);
        }

        // -------

        public void UpdateShieldAcquiredFX()
        {
            UpdateNotLoopedMat(shieldAcquiredFXDuration);
        }

        // --------------------------------------------------

        public void StartShieldFX(float duration, float fadeInTime, float fadeOutTime)
        {
            // This call has no guard, so a shield replaces whatever effect is running, including
            // Repair.
            ResetStateAndMaterial(EffectType.Shield, shieldMat);

            shieldDuration = duration;
            shieldFadeInTime = fadeInTime;
            shieldFadeOutTime = fadeOutTime;

            // The background starts black until the next Update lets UpdateShieldFX write its
            // faded color.
            mesh.material.SetColor(baseShieldColorHash, new Color(0f, 0f, 0f));
        }

        // -------

        public void FinishShieldFX()
        {
            // Does nothing when another effect has already replaced the shield, so a late call
            // cannot cut that effect short.
            if (currEffect != EffectType.Shield)
            {
                return;
            }

            currEffect = EffectType.NoEffect;
            timer = 0;
            mesh.gameObject.SetActive(false);
        }

        // -------

        public void UpdateShieldFX()
        {
            // Example with shieldDuration 10 and timer 5: the proportion is 0.5, customT is 1.5
            // and the scaled time is 7.5. Then 7.5 % 2 = 1.5 gives phase 0.75, so the wave value
            // is 0.875 with the default range.
            float shieldTimeProp = Mathf.Clamp01(timer / shieldDuration);

            // The speed factor rises from 1 to shieldFinalTimeFactor over the shield's life and
            // stays there once timer passes shieldDuration.
            float customT = Mathf.Lerp(1f, shieldFinalTimeFactor, shieldTimeProp);

            // The scaled time wraps every shieldValPeriod seconds into a phase in [0, 1), so the
            // wave repeats as a sawtooth.
            shieldTimeProp = ((timer * customT) % shieldValPeriod) / shieldValPeriod;
            float valueVal = Mathf.Lerp(minMultiWaveVal, maxMultiWaveVal, shieldTimeProp);

            mesh.material.SetFloat(intensityValHash, valueVal);

            // Takes the smaller of fade-in and fade-out progress. The result is 0 at the start, 1
            // from 0.75 s until 0.75 s before shieldDuration, and clamped to 0 after that. This
            // gives shieldBgCol2 at both ends and shieldBgCol1 in between.
            shieldTimeProp = Mathf.Clamp01(Mathf.Min(timer / shieldColIniFadeDuration,
                (shieldDuration - timer) / shieldColEndFadeDuration));

            Color targetBgCol = Color.Lerp(shieldBgCol2, shieldBgCol1, shieldTimeProp);

            mesh.material.SetColor(baseShieldColorHash, targetBgCol);
        }

        // --------------------------------------------------

        public void StartBoostFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.BoostAcquired, boostMat);
        }

        // -------

        public void UpdateBoostFX()
        {
            UpdateNotLoopedMat(boostFXDuration);
        }

        // --------------------------------------------------

        public void StartBall8AcquiredFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.Ball8Acquired, ball8AcquiredMat);
        }

        // -------

        public void UpdateBall8FX()
        {
            UpdateNotLoopedMat(ball8AcquiredDuration);
        }

        // --------------------------------------------------

        public void StartSpringTrapAcquiredFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.SpringTrapAcquired, springTrapAcquiredMat);
        }

        // -------

        public void UpdateSpringTrapFX()
        {
            UpdateNotLoopedMat(springTrapFXDuration);
        }

        // --------------------------------------------------

        public void StartMissileAcquiredFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.MissileAcquired, missileAcquiredMat);
        }

        // -------

        public void UpdateMissileFX()
        {
            UpdateNotLoopedMat(missileFXDuration);
        }

        // --------------------------------------------------

        public void StartRepairAcquiredFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.RepairAcquired, repairAcquiredMat);
        }

        // -------

        public void UpdateRepairAcquiredFX()
        {
            UpdateNotLoopedMat(repairAcquiredFXDuration);
        }

        // --------------------------------------------------

        public void StartRepairFX()
        {
            // This call has no guard, so a repair replaces any running effect, including Shield.
            ResetStateAndMaterial(EffectType.Repair, repairMat);

            // The background starts black, and the first phase of UpdateRepairFX scales it up to
            // repairDefaultBgCol.
            mesh.material.SetColor(baseShieldColorHash, new Color(0f, 0f, 0f));
        }

        // -------

        public void UpdateRepairFX()
        {
            // Example at timer 0.5 with the defaults: valProp is 0.5, the background is half of
            // repairDefaultBgCol, and the stripe is 0.5 (halfway from -0.4 to 1.4).
            if (timer <= repairFXTimeStartFadeToWhite)
            {
                // Time range is [0, repairFXTimeStartFadeToWhite]
                float valProp = timer / repairFXTimeStartFadeToWhite;
                Color finalBg = valProp * repairDefaultBgCol;

                mesh.material.SetColor(baseShieldColorHash, finalBg);

                // Now adjust the stripe
                float valueVal = Mathf.Lerp(repairFXMinVal, repairFXMaxVal, valProp);
                mesh.material.SetFloat(intensityValHash, valueVal);
            }
            else if (timer <= repairFXTimeEndFadeToWhite)
            {
                // Time range is [repairFXTimeStartFadeToWhite, repairFXTimeEndFadeToWhite]
                float rangeProp = (timer - repairFXTimeStartFadeToWhite) /
                                  (repairFXTimeEndFadeToWhite - repairFXTimeStartFadeToWhite);

                // Example at timer 1.375: rangeProp is 0.5, eased by repairColInterpType before
                // the color blend. The stripe is not written here and keeps its last phase-one
                // value.
                float valProp = BasicInterpolation.Interpolate(repairColInterpType, rangeProp);

                Color finalBg = Color.Lerp(repairDefaultBgCol, repairWhiteBgCol, valProp);
                mesh.material.SetColor(baseShieldColorHash, finalBg);
            }
            else
            {
                // Time range is [repairFXTimeEndFadeToWhite, repairFXDuration]
                float rangeProp = Mathf.Clamp01((repairFXDuration - timer) /
                                                (repairFXDuration - repairFXTimeEndFadeToWhite));

                // rangeProp falls from 1 at repairFXTimeEndFadeToWhite to 0 at repairFXDuration
                // (0.5 at 1.875 s) and is clamped past the end, so the eased value scales the
                // white down to black.
                float valProp = BasicInterpolation.Interpolate(repairColInterpType, rangeProp);

                Color finalBg = valProp * repairWhiteBgCol;
                mesh.material.SetColor(baseShieldColorHash, finalBg);

                // Ends the repair the same way a one-shot effect ends, once the timeline is
                // complete.
                if (timer >= repairFXDuration)
                {
                    currEffect = EffectType.NoEffect;
                    timer = 0;
                    mesh.gameObject.SetActive(false);
                }
            }
        }

        // --------------------------------------------------

        public void StartEMPAcquiredFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.EMPAcquired, empAcquiredMat);
        }

        // -------

        public void UpdateEMPFX()
        {
            UpdateNotLoopedMat(empAcquiredFXDuration);
        }

        // --------------------------------------------------

        public void StartMagnetAcquiredFX()
        {
            if ((int) currEffect >= (int) EffectType.Repair &&
                (int) currEffect <= (int) EffectType.Shield)
            {
                return;
            }

            ResetStateAndMaterial(EffectType.MagnetAcquired, magnetAcquiredMat);
        }

        // -------

        public void UpdateMagnetFX()
        {
            UpdateNotLoopedMat(magnetAcquiredFXDuration);
        }
    }
}
