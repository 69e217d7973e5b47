/*
 * Steers the AI car toward the start grid's position; the derby machine starts in this state and
 * returns to it when another state loses its target. Evaluate bids 100 before the race and early
 * in it, 60 during a short minimum stay, and otherwise a constant 20 that the other states must
 * beat. Update writes a steering point ahead and a target speed onto the AI player each tick.
 */
using Shared;
using System;
using UnityEngine;

namespace AI
{
    public class DDGoToCenter : AIBaseState
    {
        public const float MinTimeToStayInState = 0.5f;

        private Vector3 centerPos;

        public override int TypeIdentifier { get => (int)AIDestructionDerbyStateType.GoToCenter; }

        public DDGoToCenter(DestructionDerbyStateMachine stateMachine) : base(stateMachine)
        {
            // The center is read once, at construction.
            StartGrid grid = stateMachine.AIPlayer.RaceMgr.grid;
            centerPos = grid.transform.position;
        }

        public override int Evaluate()
        {
            RaceManager raceMgr = ObjectTracker.GetObject<RaceManager>();
            if(raceMgr != null)
            {
                RaceState raceState = raceMgr.CurrState;
                // Before the race, and for the first 1.25 seconds of race time, this state wins
                // outright with 100.
                if (raceState == RaceState.Countdown || raceState == RaceState.PreRace || raceMgr.RaceTime <= 1.25f)
                {
                    // Zeroing the timer restarts the minimum-stay window, so the 60 bid below
                    // follows once forcing ends.
                    timer = 0.0f;
                    return 100;
                }
            }

            if (stateMachine.CurrentState == TypeIdentifier && timer < MinTimeToStayInState)
            {                
                return 60;
            }
            return 20;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            AIPlayer aiPlayer = AIPlayer;
            Vector3 aiPos = aiPlayer.transform.position;

            Vector3 toCenter = centerPos - aiPos;
            toCenter.y = 0;
            if(toCenter.sqrMagnitude > 1.0e-4f){ toCenter.Normalize(); }
            else { toCenter = aiPlayer.transform.forward; } //we are in the same position as the center -> face the same direction we are facing now

            // The point and speed are derived the same way as in the other derby states, using the
            // flattened direction to the center.
            Vector3 ddTargetPos = aiPos + toCenter * DestructionDerbyStateMachine.DistAheadForTarget; 
            float angleCos = Mathf.Clamp(Vector3.Dot(toCenter, aiPlayer.transform.forward), -1.0f, 1.0f);
            float radAngle = Mathf.Acos(angleCos);
            float angle = radAngle * Mathf.Rad2Deg;
            float ddTargetSpeed = aiPlayer.curvatureVsTargetSpeed.Evaluate(angle);            

            aiPlayer.DDTargetPos = ddTargetPos;
            aiPlayer.DDTargetSpeed = ddTargetSpeed;
        }
    }
}
