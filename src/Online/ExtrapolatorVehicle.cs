/*
 * Smooths a remote player's car between network updates. Each received player state starts a short
 * interpolation from the car's current pose toward the received pose. After that, the pose is
 * projected forward from the received velocity and angular velocity. StartExtrapolating records
 * the start tick and both poses, Update is then polled for the pose to apply, and IsActive tells
 * whether the current run is still inside its window.
 */
using Shared;
using Shared.Vehicle;
using Vehicle;
using UnityEngine;

namespace Online
{
    public class ExtrapolatorVehicle
    {
        public Vehicle.RaceCar Car
        {
            get
            {
                return car;
            }
        }

        private Vehicle.RaceCar car;

        public OnlineRaceController GameCtrl
        {
            get
            {
                return gameCtrl;
            }
        }

        public int TicksMsg
        {
            get
            {
                return ticksMsg;
            }
        }

        private OnlineRaceController gameCtrl;

        /// <summary>
        /// Stays -1 until the first StartExtrapolating call, which keeps IsActive false until then.
        /// </summary>
        private int ticksMsg = -1;
        private int iniTicks = -1;
        private int endInterpolateTicks = -1;

        private int maxTicksToExtrapolate = 6;

        public int MaxTicksActive
        {
            get
            {
                return MinInterpolationTicks + maxTicksToExtrapolate;
            }
        }

        private Vector3 iniPos;
        private Quaternion iniRot;
        private Vector3 iniVel;
        private Vector3 iniAngVel;

        private Vector3 msgPos;
        private Quaternion msgRot;
        private Vector3 msgVel;
        private Vector3 msgAngVel;

        public const int MinInterpolationTicks = 6;
        public const int MaxInterpolationTicks = 9;

        /// <summary>
        /// Seeds both the start pose and the target pose from the car's current state, so before
        /// any message arrives the two are the same.
        /// </summary>
        public ExtrapolatorVehicle(Shared.Vehicle.Car car, OnlineRaceController gameCtrl)
        {
            this.car = car as Vehicle.RaceCar;
            this.gameCtrl = gameCtrl;

            this.iniPos = car.transform.position;
            this.iniRot = car.transform.rotation;
            this.iniVel = car.RB.velocity;
            this.iniAngVel = car.RB.angularVelocity;

            this.msgPos = this.iniPos;
            this.msgRot = this.iniRot;
            this.msgVel = this.iniVel;
            this.msgAngVel = this.iniAngVel;
        }

        public void StartExtrapolating(int msgTicks, MsgPlayerInfo playerInfo)
        {
            StartExtrapolating(msgTicks, 30, playerInfo);
        }

        /// <summary>
        /// The interpolation end is the message tick clamped to 6 to 9 ticks after now. With
        /// iniTicks 100, a message tick of 95 or 104 gives 106, 108 stays 108, and 120 gives 109.
        /// </summary>
        public void StartExtrapolating(int msgTicks, int extrapolationTicks, MsgPlayerInfo playerInfo)
        {
            ticksMsg = msgTicks;
            iniTicks = gameCtrl.TicksSinceGameStart;

            endInterpolateTicks = Mathf.Clamp(msgTicks, iniTicks + MinInterpolationTicks, iniTicks + MaxInterpolationTicks);
            maxTicksToExtrapolate = extrapolationTicks;

            // Vehicle info at the beginning of the extrapolation
            iniPos = car.transform.position;
            iniRot = car.transform.rotation;
            iniVel = car.RB.velocity;
            iniAngVel = car.RB.angularVelocity;

            // Vehicle info in messages that we received, that we need to interpolate towards
            msgPos = playerInfo.position;
            msgRot = playerInfo.rotation;
            msgVel = playerInfo.velocity;
            msgAngVel = playerInfo.angularVel;
        }

        /// <summary>
        /// True from StartExtrapolating until more than MaxTicksActive ticks have passed since the
        /// start tick.
        /// </summary>
        public bool IsActive()
        {
            int ticksNow = gameCtrl.TicksSinceGameStart;
            return ticksMsg >= 0 && (ticksNow - iniTicks <= MaxTicksActive);
        }

        /// <summary>
        /// Returns the car's own current state when the race is not in progress, or when more than
        /// maxTicksToExtrapolate ticks have passed since the interpolation end.
        /// </summary>
        public void Update(out Vector3 pos, out Quaternion rot, out Vector3 vel, out Vector3 angVel)
        {
            // Safe defaults
            pos = car.transform.position;
            rot = car.transform.rotation;
            vel = car.Velocity;
            angVel = car.AngularVelocity;

            // Game has not started yet, or we finished waiting for the extrapolation timeout
            int ticksNow = gameCtrl.TicksSinceGameStart;
            if(gameCtrl.RaceMgr.CurrState != RaceState.InRace || ticksNow > endInterpolateTicks + maxTicksToExtrapolate)
            {
                return;
            }

            // First interpolate until we reach the server's position of the remote player
            if(ticksNow <= endInterpolateTicks)
            {
                // How far are we?
                float prop0 = (ticksNow - iniTicks) / (float)(endInterpolateTicks - iniTicks);

                // Interpolate between each received value and the current values for the remote player
                pos = Vector3.Lerp(iniPos, msgPos, prop0);
                // All components blend by the same fraction, prop0, which runs from 0 at iniTicks
                // to 1 at endInterpolateTicks. With start 100 and end 106, tick 103 gives 0.5. The
                // divisor is at least 6 because of the clamp.
                rot = Quaternion.Slerp(iniRot, msgRot, prop0);
                vel = Vector3.Lerp(iniVel, msgVel, prop0);
                angVel = Vector3.Lerp(iniAngVel, msgAngVel, prop0);

                return;
            }

            // Now extrapolate using the speed we have and the last update position we got
            float dt = (ticksNow - endInterpolateTicks) * Time.fixedDeltaTime;

            // A linear projection from the received position. With a 0.02 s fixed step and 5 ticks
            // past the interpolation end, dt is 0.1 s.
            pos = msgPos + dt * msgVel;
            // Angular velocity is in radians per second; scaled by dt and converted to degrees,
            // its length gives the angle and its direction the axis. For example, (0, 2, 0) over
            // 0.1 s turns about 11.5 degrees around y.
            Vector3 rot0 = msgAngVel * (dt * Mathf.Rad2Deg);
            // Multiplying on the left applies the turn in world space on top of the received
            // rotation.
            rot = Quaternion.AngleAxis(rot0.magnitude, rot0.normalized) * msgRot;

            vel = msgVel;
            angVel = msgAngVel;
        }
    }
}
