using System;
using UnityEngine;

namespace Shared.Vehicle
{
    // Automatic gearbox. Gear -1 is reverse, 0 neutral, 1..n the forward gears.
    // Holding the brake when stopped engages reverse; the throttle takes it back to first.
    [Serializable]
    public class Gearbox
    {
        private const float UpShiftRPMFactor = 0.9f;      // Of the engine's RPM range
        private const float DownShiftRPMFactor = 0.35f;
        private const float ShiftMargin = 0.1f;
        private const float PedalPressed = 0.5f;
        private const float PedalReleased = 0.1f;
        private const float SpeedToChangeDirection = 0.5f; // m/s

        public float[] gearRatios = { 3.0f, 2.1f, 1.55f, 1.2f, 0.97f, 0.8f };
        public float reverseRatio = 4.5f;
        public float differentialRatio = 3.5f;
        public float transmissionEfficiency = 0.75f;
        public float gearChangeTime = 0.2f;               // No torque reaches the wheels while changing

        [NonSerialized] internal Car car;
        private int currentGear = 1;
        private float changeTimer;

        public event Action<Gearbox> GearShiftedUp;
        public event Action<Gearbox> GearShiftedDown;

        public int CurrentGear { get { return currentGear; } }

        internal bool IsEngaged { get { return currentGear != 0 && changeTimer <= 0.0f; } }

        // Signed ratio of the current gear (negative in reverse)
        internal float CurrentGearRatio
        {
            get
            {
                if (currentGear > 0)
                { return gearRatios[currentGear - 1]; }

                return (currentGear < 0) ? -reverseRatio : 0.0f;
            }
        }

        public void ForceSetGear(int gear)
        {
            currentGear = Mathf.Clamp(gear, -1, gearRatios.Length);
            changeTimer = 0.0f;
        }

        public void Update(float dt)
        {
            if (changeTimer > 0.0f)
            {
                changeTimer -= dt;
                return;
            }

            if (car.AllowOnlyRevEngine)
            {
                return;
            }

            float fwdSpeed = car.RelativeVelocity.z;
            float throttle = car.Throttle;
            float brake = car.Brake;

            if (currentGear >= 0 && brake > PedalPressed && throttle < PedalReleased && fwdSpeed < SpeedToChangeDirection)
            {
                ShiftTo(-1);
            }
            else if (currentGear <= 0 && throttle > PedalPressed && fwdSpeed > -SpeedToChangeDirection)
            {
                ShiftTo(1);
            }
            else if (currentGear >= 1 && car.DriveWheelsGrounded)
            {
                // Up when the engine revs high, but only if the road speed keeps the next gear above the down-shift RPM
                // (spinning wheels rev the engine); down on the road speed alone
                Engine engine = car.engine;
                float engineNorm = NormalizedRPM(engine.RPM);
                float rollingNorm = NormalizedRPM(car.RollingEngineRPM(CurrentGearRatio * differentialRatio));

                if (currentGear < gearRatios.Length && Mathf.Max(engineNorm, rollingNorm) > UpShiftRPMFactor &&
                    NormalizedRPM(car.RollingEngineRPM(gearRatios[currentGear] * differentialRatio)) > DownShiftRPMFactor + ShiftMargin)
                {
                    ShiftTo(currentGear + 1);
                }
                else if (rollingNorm < DownShiftRPMFactor && currentGear > 1)
                {
                    ShiftTo(currentGear - 1);
                }
            }
        }

        private float NormalizedRPM(float rpm)
        {
            Engine engine = car.engine;
            return (rpm - engine.minEngineRPM) / (engine.maxEngineRPM - engine.minEngineRPM);
        }

        private void ShiftTo(int gear)
        {
            bool up = gear > currentGear;
            currentGear = gear;
            changeTimer = gearChangeTime;

            Action<Gearbox> shifted = up ? GearShiftedUp : GearShiftedDown;
            if (shifted != null)
            {
                shifted(this);
            }
        }
    }
}
