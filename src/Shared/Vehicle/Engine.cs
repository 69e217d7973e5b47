using System;
using UnityEngine;

namespace Shared.Vehicle
{
    // Car engine: RPM follows the drive wheels through the gearbox (or revs freely when disconnected),
    // torque comes from a torque curve over the RPM range, scaled by the throttle.
    [Serializable]
    public class Engine
    {
        private const float FreeRevUpRate = 8000.0f;      // RPM per second
        private const float FreeRevDownRate = 4000.0f;
        private const float WheelsFollowRate = 25.0f;     // How fast the RPM follows the wheels when connected
        private const float RevLimiterBand = 250.0f;      // RPM below the maximum where the torque fades out

        public float torqueMultiplier = 400.0f;           // Peak torque (N·m)
        public float minEngineRPM = 1000.0f;
        public float maxEngineRPM = 7000.0f;

        [NonSerialized] internal Car car;
        private float rpm = 1000.0f;
        private float torque;

        public float RPM
        {
            get { return rpm; }
            set { rpm = value; }
        }

        // Torque given to the gearbox in the last update (N·m)
        internal float Torque { get { return torque; } }

        public void Update(float dt)
        {
            Gearbox gearbox = car.gearbox;
            float pedal = car.EngineThrottle;
            bool connected = gearbox.CurrentGear != 0 && !car.AllowOnlyRevEngine && car.DriveWheelsGrounded;

            if (connected)
            {
                float wheelsRPM = car.GetDriveWheelsAvgRPM();
                float targetRPM = wheelsRPM * Mathf.Abs(gearbox.CurrentGearRatio) * gearbox.differentialRatio;
                rpm = Mathf.Lerp(rpm, targetRPM, Mathf.Clamp01(WheelsFollowRate * dt));
            }
            else
            {
                float targetRPM = Mathf.Lerp(minEngineRPM, maxEngineRPM, pedal);
                float rate = (targetRPM > rpm) ? FreeRevUpRate : FreeRevDownRate;
                rpm = (targetRPM > rpm) ? Mathf.Min(targetRPM, rpm + rate * dt) : Mathf.Max(targetRPM, rpm - rate * dt);
            }

            rpm = Mathf.Clamp(rpm, minEngineRPM, maxEngineRPM);

            if (connected && gearbox.IsEngaged)
            {
                float rpmNorm = (rpm - minEngineRPM) / (maxEngineRPM - minEngineRPM);
                float limiter = Mathf.Clamp01((maxEngineRPM - rpm) / RevLimiterBand);
                torque = pedal * torqueMultiplier * TorqueCurve(rpmNorm) * limiter;
            }
            else
            {
                torque = 0.0f;
            }
        }

        // Torque fraction over the normalized RPM range: half at idle, full at 60%, 78% at the top
        private static float TorqueCurve(float rpmNorm)
        {
            float x = (rpmNorm - 0.6f) / 0.6f;
            return 1.0f - 0.5f * x * x;
        }
    }
}
