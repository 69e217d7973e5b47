using Shared.Inputs;
using UnityEngine;

namespace Shared.Vehicle
{
    // Source of a car's driving inputs (player, AI, online, replay)
    public abstract class BaseCarInputController
    {
        protected Car car;

        protected float throttle;       // 0..1
        protected float brake;          // 0..1
        protected float steering;       // -1 (left) .. 1 (right)
        protected bool handbrake;
        protected bool triggerPowerUp;
        protected bool forceRespawn;
        protected Vector2 lookDir;

        public float Throttle { get { return throttle; } }
        public float Brake { get { return brake; } }
        public float Steering { get { return steering; } }
        public bool HandBrake { get { return handbrake; } }
        public bool TriggerPowerUp { get { return triggerPowerUp; } }
        public bool ForceRespawn { get { return forceRespawn; } }
        public Vector2 LookDir { get { return lookDir; } }

        public abstract InputType Type { get; }

        public BaseCarInputController(Car car)
        {
            this.car = car;
        }

        // Reads this frame's inputs
        public abstract void UpdateInputs();

        public virtual void ResetInputs()
        {
            throttle = 0.0f;
            brake = 0.0f;
            steering = 0.0f;
            handbrake = false;
            triggerPowerUp = false;
            forceRespawn = false;
            lookDir = new Vector2(0.0f, 0.0f);
        }

        public void SetInputs(float throttle, float brake, float steering, bool handbrake, bool triggerPowerUp,
            bool forceRespawn, Vector2 lookDir)
        {
            this.throttle = throttle;
            this.brake = brake;
            this.steering = steering;
            this.handbrake = handbrake;
            this.triggerPowerUp = triggerPowerUp;
            this.forceRespawn = forceRespawn;
            this.lookDir = lookDir;
        }
    }
}
