/*
 * Holds one car's state at one instant for replays. RecordData captures it from a live RaceCar,
 * CopyFrom duplicates another keyframe, and Interpolate blends two neighbouring keyframes for
 * playback between samples. Custom ISerializable code shrinks the stored form: the four flags
 * share one byte, gear becomes an sbyte and engine RPM a short. Each key written in GetObjectData
 * is read back by name in the serialization constructor.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Vehicle;
using Shared;
using Shared.Vehicle;

namespace Replay
{
    [System.Serializable]
    public class CarKeyframe : ISerializable
    {
        /// <summary>
        /// Must equal the number of flags packed in GetObjectData and unpacked by position in the
        /// serialization constructor.
        /// </summary>
        public const int NumBoolsToPack = 4;

        public int index = -1; 
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVel;
        public float throttle;
        public float brake;
        public float steering;
        public int gear;             // The hud needs this (to show RPM and current gear if manual)
        public bool usePowerUp;
        public bool drift;
        public bool respawn;
        public float engineRPM = 1000.0f; // The hud needs this
        public bool inPostRespawnInvulnerability;
        public float health = 1000.0f;

        /// <summary>
        /// Leaves the field defaults in place: index -1, engineRPM 1000 and health 1000.
        /// </summary>
        public CarKeyframe()
        {
        }

        /// <summary>
        /// Reads the car's transform, rigidbody, input controller, player, gearbox, engine and
        /// destruction controller, so all of them must exist.
        /// </summary>
        public void RecordData(RaceCar car)
        {
            Transform t = car.transform;
            Rigidbody rb = car.RB;
            BaseCarInputController input = car.InputController;
            LogicPlayer logicPlayer = car.Player;

            position = t.position;
            rotation = t.rotation;

            velocity = rb.velocity;
            angularVel = rb.angularVelocity;

            throttle = input.Throttle;
            brake = input.Brake;
            steering = input.Steering;
            usePowerUp = input.TriggerPowerUp;
            drift = input.HandBrake;
            respawn = input.ForceRespawn;

            gear = car.gearbox.CurrentGear;
            engineRPM = car.engine.RPM;

            index = logicPlayer.PlayerIndex;
            inPostRespawnInvulnerability = logicPlayer.InPostRespawnInvulnerability;
            health = car.DestructionController.Health;
        }

        public void CopyFrom(CarKeyframe other)
        {
            position = other.position;
            rotation = other.rotation;
            velocity = other.velocity;
            angularVel = other.angularVel;
            throttle = other.throttle;
            brake = other.brake;
            steering = other.steering;
            usePowerUp = other.usePowerUp;
            drift = other.drift;
            respawn = other.respawn;
            gear = other.gear;
            engineRPM = other.engineRPM;
            index = other.index;
            inPostRespawnInvulnerability = other.inPostRespawnInvulnerability;
            health = other.health;
        }

        public void Interpolate(CarKeyframe a, CarKeyframe b, float t)
        {
            // index comes from a, so a and b should describe the same car.
            index = a.index;

            // Flags cannot be blended, so they switch from a to b once t passes halfway; at
            // exactly 0.5 the values from a are kept.
            bool useB = (t > 0.5f);
            
            position = Vector3.Lerp(a.position, b.position, t);
            // Slerp keeps the blended rotation a unit rotation, unlike a component-wise lerp.
            rotation = Quaternion.Slerp(a.rotation, b.rotation, t);
            velocity = Vector3.Lerp(a.velocity, b.velocity, t);
            angularVel = Vector3.Lerp(a.angularVel, b.angularVel, t);
            throttle = Mathf.Lerp(a.throttle, b.throttle, t);
            brake = Mathf.Lerp(a.brake, b.brake, t);
            steering = Mathf.Lerp(a.steering, b.steering, t);
            usePowerUp = useB ? b.usePowerUp : a.usePowerUp;
            drift = useB ? b.drift : a.drift;
            respawn = useB ? b.respawn : a.respawn;
            // Gear is blended and then rounded; for example, gear 2 to gear 3 at t = 0.7 gives 2.7
            // and then gear 3.
            gear = Mathf.RoundToInt(Mathf.Lerp(a.gear, b.gear, t));
            engineRPM = Mathf.Lerp(a.engineRPM, b.engineRPM, t);
            inPostRespawnInvulnerability = useB ? b.inPostRespawnInvulnerability : a.inPostRespawnInvulnerability;
            health = Mathf.Lerp(a.health, b.health, t);
        }

        /// <summary>
        /// Reads each value by the key GetObjectData wrote; if a key is missing, SerializationInfo
        /// throws.
        /// </summary>
        public CarKeyframe(SerializationInfo info, StreamingContext context)
        {
            position = Utils.DeserializeVector3(info, "position");
            rotation = Utils.DeserializeQuaternion(info, "rotation");
            velocity = Utils.DeserializeVector3(info, "velocity");
            angularVel = Utils.DeserializeVector3(info, "angularVel");

            // Index order must match the array built in GetObjectData: power-up, drift, respawn,
            // invulnerability.
            bool[] bools = new bool[NumBoolsToPack];
            Utils.UnpackBooleansInByte(info.GetByte("boolsPacked"), ref bools);
            usePowerUp = bools[0];
            drift = bools[1];
            respawn = bools[2];
            inPostRespawnInvulnerability = bools[3];

            throttle = info.GetSingle("throttle");
            brake = info.GetSingle("brake");
            steering = info.GetSingle("steering");
            gear = info.GetSByte("gear");
            // RPM comes back as a whole number because it was stored as a short.
            engineRPM = info.GetInt16("engineRPM");

            health = info.GetSingle("health");
        }

        public virtual void GetObjectData(
            SerializationInfo info, StreamingContext context)
        {
            Utils.SerializeVector3(info, "position", position);
            Utils.SerializeQuaternion(info, "rotation", rotation);
            Utils.SerializeVector3(info, "velocity", velocity);
            Utils.SerializeVector3(info, "angularVel", angularVel);

            byte boolsPacked = Utils.PackBooleansInByte(new bool[]{ usePowerUp, drift, respawn, inPostRespawnInvulnerability });
            info.AddValue("boolsPacked", boolsPacked);

            info.AddValue("throttle", throttle);
            info.AddValue("brake", brake);
            info.AddValue("steering", steering);

            // The casts drop range and precision: gear must fit -128..127, and RPM loses its
            // fraction, so 6543.8 is stored as 6543.
            sbyte gearSBYTE = (sbyte)gear;
            short engineRPMSHORT = (short)engineRPM;
            info.AddValue("gear", gearSBYTE);
            info.AddValue("engineRPM", engineRPMSHORT);

            info.AddValue("health", health);
        }
    }
}
