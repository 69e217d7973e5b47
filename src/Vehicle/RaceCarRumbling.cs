/*
 * Drives gamepad rumble for a car. Start creates the vibration controller and turns the component
 * off when vibration is disabled in game setup. The first Update reads the car's input type, and
 * the first Rewired player when that input type is the default one; input types outside the
 * Keyboard to Dummy range, or vibration switched off, disable the component. Event handlers for
 * damage, boost and explosions are registered once and stamp a timer that advances with unscaled
 * time. Each frame the crash, boost, drift, wheel slip and braking parts are added, clamped to 0–1
 * and sent as a short vibration.
 */
using Rewired;
using Shared;
using Shared.Inputs;
using UnityEngine;

namespace Vehicle
{
    [RequireComponent(typeof(RaceCar))]
    public class RaceCarRumbling : MonoBehaviour
    {
        [Header("Generic and Drifting Vibration")] 
        public float defaultVibrationDuration = 0.15f;
        public float maxVibrationDrifting = 0.025f;

        [Header("Crash Vibration")] 
        public float crashVibrationDuration = 0.15f;
        public float crashVibrationFadeOut = 0.05f;
        public float minCrashVibration = 0.1f;
        public float dmgForMaxCrashVibration = 30f;

        [Header("Acceleration and Braking Vibration")] 
        public float wheelsFwdSlipRatioForMaxVibration = 4f;
        /// <summary>
        /// Indexed by the absolute gear minus one, so reverse uses the first-gear value and gears
        /// past the end of the array give no slip vibration.
        /// </summary>
        public float[] gearsMaxVibration = {0.1f, 0.025f};
        public float speedForMinVibrationBrakingKmh = 10f;
        public float speedForMaxVibrationBrakingKmh = 400f;
        public float minVibrationBraking = 0f;
        public float maxVibrationBraking = 1f;
        
        [Header("Boost Vibration")] 
        public float maxBoostVibration = 0.1f;
        public float boostVibrationDuration = 0.25f;
        public float boostVibrationFadeOut = 0.05f;

        /////////////////////////////////////////////////////////
        private GamepadVibrationController vibrationCtrl;

        /// <summary>
        /// -1 means the input type hasn't been read from the car yet; Update fills it on its first
        /// run.
        /// </summary>
        private InputType inputType = (InputType)(-1);
        private RaceCar car;
        private RaceCarDestruction carDestruction;
        private Player rewiredPlayer;
        private bool callbacksRegistered;
        private bool rumblingEnabled = true;
        
        private float timer;
        
        /// <summary>
        /// Starting well in the past keeps the crash and boost envelopes silent at startup.
        /// </summary>
        private float lastCrashTime = -10f;
        private float currVibration;
        private float crashVibration;
        
        private float lastBoostTime = -10f;
        
        /////////////////////////////////////////////////////////
        // Public properties
        public bool RumblingEnabled
        {
            get { return rumblingEnabled; }
            set { rumblingEnabled = value; }
        }
        
        private void Start()
        {
            vibrationCtrl = GamepadVibrationController.Create();
            
            car = GetComponent<RaceCar>();
            carDestruction = GetComponent<RaceCarDestruction>();

            if (!GameSetupInfo.Instance.enableVibration)
            {
                enabled = false;
                return;
            }
        }

        private void Update()
        {
            if (inputType == (InputType)(-1))
            {
                inputType = car.InputType;
                GameSetupInfo gsi = GameSetupInfo.Instance;
                if (inputType == gsi.DefaultInputType && gsi.players != null && gsi.players.Length > 0)
                {
                    rewiredPlayer = gsi.players[0].rewiredPlayer;
                }
            }

            if (inputType < InputType.Keyboard || inputType >= InputType.Dummy || !GameSetupInfo.Instance.enableVibration)
            {
                enabled = false;
                return;
            }

            // Registration waits for the first Update that gets past the checks, so components
            // turned off early never subscribe.
            if (!callbacksRegistered)
            {
                RegisterCallbacks();
            }
            
            //////////////////
            // Set the vibration per tick
            float dt = Time.unscaledDeltaTime;
            // Unscaled time keeps the envelopes moving while time scale is changed.
            timer += dt;

            if (rumblingEnabled)
            {
                currVibration = GetCrashVibration();
                currVibration += GetBoostVibration();
                currVibration += GetDriftingVibration();
            
                float avgSlipRatio = car.GetDriveWheelsAvgFwdSlipRatio();
                currVibration += GetSlipRatioVibration(avgSlipRatio);
                currVibration += GetBrakingVibration(avgSlipRatio);
            
                currVibration = Mathf.Clamp01(currVibration);
                // A short vibration is restarted every frame, so rumble continues while any part
                // is non-zero and dies out about 0.15 s after they all stop.
                if (currVibration > 0f)
                {
                    if (rewiredPlayer != null)
                    {
                        vibrationCtrl.StartVibration(rewiredPlayer, currVibration, defaultVibrationDuration);
                    }
                    else
                    {
                        vibrationCtrl.StartVibration(inputType, currVibration, defaultVibrationDuration);
                    }
                }
            }
            else
            {
                if (rewiredPlayer != null)
                {
                    vibrationCtrl.StopVibration(rewiredPlayer);
                }
                else
                {
                    vibrationCtrl.StopVibration(inputType);
                }
            }
        }

        private void RegisterCallbacks()
        {
            if (carDestruction != null)
            {
                carDestruction.CarReceivedDamage += OnCarReceivedDamage;
            }

            if (car != null)
            {
                car.CarBoosted += OnCarBoosted;
                car.CarAffectedByExplosion += OnCarAffectedByExplosion;
            }
            
            callbacksRegistered = true;
        }

        public void Reset()
        {
            if (rewiredPlayer != null)
            {
                vibrationCtrl.StopVibration(rewiredPlayer);
            }
            else
            {
                vibrationCtrl.StopVibration(inputType);
            }
            currVibration = 0f;
        }

        private float GetDriftingVibration()
        {
            float vibration = 0f;
            if (car.IsDrifting)
            {
                // Ramps from 0 at the stop-drifting angle to maxVibrationDrifting at the ideal
                // drift angle; halfway between them gives 0.0125.
                vibration = Mathf.Clamp01((Mathf.Abs(car.DriftAngle * Mathf.Rad2Deg) - car.angleToStopDriftingDegs) / (car.idealDriftAngleDegs - car.angleToStopDriftingDegs)) * maxVibrationDrifting;
            }

            return vibration;
        }
        
        private float GetCrashVibration()
        {
            float vibration = 0f;

            // Crash vibration
            float timeSinceCrash = timer - lastCrashTime;
            // Full strength for crashVibrationDuration, then a linear fade; with the defaults,
            // 0.175 s after the hit gives half of crashVibration.
            if (timeSinceCrash < crashVibrationDuration + crashVibrationFadeOut)
            {
                if (timeSinceCrash < crashVibrationDuration)
                {
                    vibration = crashVibration;
                }
                else
                {
                    vibration = Mathf.Clamp01(1f - (timeSinceCrash - crashVibrationDuration) / crashVibrationFadeOut) * crashVibration;
                }
            }

            return vibration;
        }

        private float GetSlipRatioVibration(float avgSlipRatio)
        {
            float vibration = 0f;

            // Slip ratio vibration
            int currGear = car.gearbox.CurrentGear;
            if (currGear < 0)
            {
                currGear = -currGear;
            }

            if (currGear != 0)
            {
                float maxVibrationCurrGear = 0f;
                // Gears past the end of the array keep a maximum of 0.
                if (currGear <= gearsMaxVibration.Length)
                {
                    maxVibrationCurrGear = gearsMaxVibration[currGear - 1];
                }

                vibration = Mathf.Clamp01(avgSlipRatio / wheelsFwdSlipRatioForMaxVibration) * maxVibrationCurrGear;
            }

            return vibration;
        }

        private float GetBrakingVibration(float avgSlipRatio)
        {
            float vibration = 0f;
            // Braking
            if (avgSlipRatio < 0f)
            {
                float speedKmhLerp = Mathf.Clamp01((Utils.MsToKmh(car.GroundSpeed) - speedForMinVibrationBrakingKmh) / (speedForMaxVibrationBrakingKmh - speedForMinVibrationBrakingKmh));
                float maxVib = Mathf.Lerp(minVibrationBraking, maxVibrationBraking, speedKmhLerp);
                float brakVib = Mathf.Clamp01(-avgSlipRatio / wheelsFwdSlipRatioForMaxVibration);
                // At 205 km/h the speed blend is 0.5, so the maximum is 0.5; a slip ratio of −2
                // against 4 gives 0.5, for 0.25 in all.
                vibration = maxVib * brakVib;
            }

            return vibration;
        }

        private float GetBoostVibration()
        {
            float vibration = 0f;
            // Boost
            float timeSinceBoost = timer - lastBoostTime;
            // Same envelope as crashes: full maxBoostVibration for its duration, then a linear
            // fade.
            if (timeSinceBoost < boostVibrationDuration + boostVibrationFadeOut)
            {
                if (timeSinceBoost < boostVibrationDuration)
                {
                    vibration = maxBoostVibration;
                }
                else
                {
                    vibration = Mathf.Clamp01(1f - (timeSinceBoost - boostVibrationDuration) / boostVibrationFadeOut) * maxBoostVibration;
                }
            }

            return vibration;
        }

        private void OnCarReceivedDamage(float dmg, bool crashed)
        {
            lastCrashTime = timer;
            // Damage of 15 against 30 gives prop 0.5, so the strength is Lerp(0.1, 1, 0.5) = 0.55.
            float prop = Mathf.Min(1f, dmg / dmgForMaxCrashVibration);
            crashVibration = Mathf.Lerp(minCrashVibration, 1f, prop);
        }

        private void OnCarBoosted(RaceCar car)
        {
            lastBoostTime = timer;
        }

        /// <summary>
        /// Explosions always rumble at full strength through the crash envelope.
        /// </summary>
        private void OnCarAffectedByExplosion(RaceCar car)
        {
            lastCrashTime = timer;
            crashVibration = 1f;
        }
    }
}
