/*
 * Steers a destruction derby AI car toward the other car that scores highest for ramming, and bids
 * for its own selection through Evaluate. While the state is inactive, Evaluate scans the race
 * manager's car list, skipping its own car and crashed cars, and scores each car by angle off our
 * heading, distance and relative facing. While it is active, only the locked target is rescored.
 * EnterState picks the target and Update writes a steering point and speed onto the AI player each
 * tick. ExitState clears the target, and with no target MustChangeState returns GoToCenter.
 */
using Shared;
using System;
using UnityEngine;

namespace AI
{
    public class DDAttackPlayer : AIBaseState
    {
        /// <summary>
        /// Seconds of the base timer during which an active attack bids a fixed 60, so it is not
        /// dropped right after entry.
        /// </summary>
        public const float MinTimeToStayInState = 5.0f;
        /// <summary>
        /// Seconds after the state last ran during which it bids 0 to be re-entered.
        /// </summary>
        public const float MinTimeToRepeatBehaviour = 2.5f;
        /// <summary>
        /// Once this many seconds have passed since the last run, the inactive bid range moves from
        /// 10–40 to 19–40.
        /// </summary>
        public const float TimeSinceLastBehaviourToEncourageBehaviour = 10.0f;
        public const float MaxScore = 100.0f;
        /// <summary>
        /// A car within 15 degrees of our heading gets the full angle term, falling linearly to 0
        /// at 45 degrees.
        /// </summary>
        public const float AngleForMaxScore = 15.0f;
        public const float AngleForMinScore = 45.0f;
        /// <summary>
        /// A car up to 30 units away gets the full distance multiplier, fading to the minimum at
        /// 100 units.
        /// </summary>
        public const float DistForMaxScore = 30.0f;
        public const float DistForMinScore = 100.0f;
        public const float MinDistScoreMultiplier = 0.25f;
        /// <summary>
        /// Scale for a car whose heading is within 45 degrees of ours; the next one is for a
        /// heading within 45 degrees of opposite ours.
        /// </summary>
        public const float PlayerBackToUsFactor = 0.25f;
        public const float PlayerFrontToUsFactor = 0.5f;

        private RaceManager raceMgr = null;
        /// <summary>
        /// Set in EnterState and cleared in ExitState; when it is null, MustChangeState hands
        /// control to GoToCenter.
        /// </summary>
        private Vehicle.RaceCar target = null;

        public override int TypeIdentifier { get => (int)AIDestructionDerbyStateType.AttackPlayer; }

        public DDAttackPlayer(DestructionDerbyStateMachine stateMachine) : base(stateMachine)
        {
            // Prefer the tracked instance, and fall back to a scene search when none is
            // registered.
            raceMgr = ObjectTracker.GetObject<RaceManager>();
            if (raceMgr == null)
            {
                raceMgr = GameObject.FindObjectOfType<RaceManager>();
            }
        }

        /// <summary>
        /// Active: 0 if the target is gone or crashed, 60 during the minimum stay, else 10–60 from
        /// the current score. Inactive: 0 within the cooldown, else the best candidate's score
        /// mapped to 10–40 or 19–40.
        /// </summary>
        public override int Evaluate()
        {
            int returnVal;
            if (stateMachine.CurrentState == TypeIdentifier)
            {
                if(target == null || target.InCrash)
                {
                    return 0;
                }
                else
                {
                    if(timer < MinTimeToStayInState)
                    {
                        return 60;
                    }
                    Vector3 aiPos = AIPlayer.transform.position;
                    Vector3 aiFwd = AIPlayer.transform.forward;
                    // Flatten the heading onto the ground plane so that pitch does not skew the
                    // angle; a near-vertical forward is left unnormalized rather than divided by
                    // almost zero.
                    aiFwd.y = 0.0f;
                    if (aiFwd.sqrMagnitude > 1.0e-4f) { aiFwd.Normalize(); }
                    float score = GetScoreForPlayer(target, aiPos, aiFwd) / MaxScore;
                    // A target scoring 80 normalizes to 0.8, and 0.8 × 50 = 40, so the bid is 50.
                    returnVal = 10 + Mathf.RoundToInt(score * 50.0f);
                }
            }
            else
            {
                float timeSinceLastTime = Time.timeSinceLevelLoad - lastTimeExecuted;
                if(timeSinceLastTime < MinTimeToRepeatBehaviour)
                {
                    return 0;
                }
                // The best car found here is discarded; EnterState searches again if this state is
                // chosen.
                FindBestFitPlayerToAttack(out Vehicle.RaceCar bestTarget, out float bestScore);
                float bestScoreNorm = bestScore / MaxScore;
                if (timeSinceLastTime < TimeSinceLastBehaviourToEncourageBehaviour)
                {
                    // This beats GoToCenter's constant 20 only when bestScore exceeds 35, because
                    // 0.35 × 30 = 10.5 is the rounding threshold.
                    returnVal = 10 + Mathf.RoundToInt(bestScoreNorm * 30.0f);
                }
                else
                {
                    int minScore = 19;
                    int maxScore = 40;
                    // With no candidate, bestScore stays 0, so this branch still bids 19 while the
                    // earlier branch bids 10.
                    returnVal = minScore + Mathf.RoundToInt(bestScoreNorm * (maxScore - minScore));
                }
            }
            
            return returnVal;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if(target == null)
            {
                return;
            }

            AIPlayer aiPlayer = AIPlayer;
            Vector3 aiPos = aiPlayer.transform.position;
            Vector3 trgPos = target.transform.position;

            Vector3 toTarget = trgPos - aiPos;
            toTarget.y = 0;
            if (toTarget.sqrMagnitude > 1.0e-4f) { toTarget.Normalize(); }
            else { toTarget = aiPlayer.transform.forward; }

            // The steering point lies DistAheadForTarget units along the flattened direction, not
            // at the car itself.
            Vector3 ddTargetPos = aiPos + toTarget * DestructionDerbyStateMachine.DistAheadForTarget;
            // Clamping keeps Acos from returning NaN when rounding pushes the dot product just
            // outside the range -1 to 1.
            float angleCos = Mathf.Clamp(Vector3.Dot(toTarget, aiPlayer.transform.forward), -1.0f, 1.0f);
            float radAngle = Mathf.Acos(angleCos);
            float angle = radAngle * Mathf.Rad2Deg;
            // The turn angle, from 0 to 180 degrees, is looked up in the player's curve to get the
            // target speed.
            float ddTargetSpeed = aiPlayer.curvatureVsTargetSpeed.Evaluate(angle);

            aiPlayer.DDTargetPos = ddTargetPos;
            aiPlayer.DDTargetSpeed = ddTargetSpeed;
        }

        public override void EnterState()
        {
            // If no car scores above 0, target stays null and MustChangeState switches to
            // GoToCenter.
            FindBestFitPlayerToAttack(out target, out float _);
            base.EnterState();
        }

        public override void ExitState()
        {
            target = null;
            base.ExitState();
        }

        public override int MustChangeState()
        {
            if(target == null)
            {
                return (int)AIDestructionDerbyStateType.GoToCenter;
            }
            else
            {
                return TypeIdentifier;
            }
        }

        /// <summary>
        /// A linear scan keeps only a strictly higher score, so ties keep the earlier car and a car
        /// scoring 0 is never chosen.
        /// </summary>
        private void FindBestFitPlayerToAttack(out Vehicle.RaceCar player, out float bestFitScore)
        {
            player = null;
            bestFitScore = 0.0f;

            Vehicle.RaceCar aiPlayer = AIPlayer.Car;
            Vector3 aiPos = aiPlayer.transform.position;
            Vector3 aiFwd = aiPlayer.transform.forward;
            aiFwd.y = 0.0f;
            if (aiFwd.sqrMagnitude > 1.0e-4f) { aiFwd.Normalize(); }
            for (int i = 0; i < raceMgr.Cars.Length; ++i)
            {
                Vehicle.RaceCar currCar = raceMgr.Cars[i];
                if(currCar == aiPlayer || currCar.InCrash)
                {
                    continue;
                }

                float currScore = GetScoreForPlayer(currCar, aiPos, aiFwd);
                if(currScore > bestFitScore)
                {
                    bestFitScore = currScore;
                    player = currCar;
                }
            }            
        }

        private float GetScoreForPlayer(Vehicle.RaceCar car, Vector3 pos, Vector3 fwd)
        {
            Vector3 toCar = car.transform.position - pos;
            toCar.y = 0.0f;
            float dist = toCar.magnitude;
            toCar *= 1.0f / dist;

            float angleCos = Vector3.Dot(toCar, fwd);
            float radAngle = Mathf.Acos(angleCos);
            float angle = radAngle * Mathf.Rad2Deg;
            Vector3 playerFwd = car.transform.forward;
            playerFwd.y = 0.0f;
            if (playerFwd.sqrMagnitude > 1.0e-4f) { playerFwd.Normalize(); }
            // This compares the two headings, not the direction between the cars.
            float playerAngleToUsCos = Vector3.Dot(fwd, playerFwd);

            float playerAngToUsFactor = 1.0f;
            if (playerAngleToUsCos > 0.7071f) //player's forward is towards our back
            {
                playerAngToUsFactor = PlayerBackToUsFactor;
            }
            else if (playerAngleToUsCos < -0.7071f) //player's forward is facing us
            {
                playerAngToUsFactor = PlayerFrontToUsFactor;
            }

            // At 30 degrees the term is 1 − 15/30 = 0.5; at 10 degrees it exceeds 1 and clamps to
            // 1.
            float angleVariable = Mathf.Clamp01(1.0f - (angle - AngleForMaxScore) / (AngleForMinScore - AngleForMaxScore));
            float distVariable = Mathf.Clamp01(1.0f - (dist - DistForMaxScore) / (DistForMinScore - DistForMaxScore));
            // At 65 units the distance term is 1 − 35/70 = 0.5, and Lerp(0.25, 1, 0.5) gives
            // 0.625.
            float distMultiplier = Mathf.Lerp(MinDistScoreMultiplier, 1.0f, distVariable);
            // With those numbers and a facing factor of 1, the score is 0.5 × 0.625 × 100 = 31.25.
            return Mathf.Clamp01(playerAngToUsFactor * angleVariable * distMultiplier) * MaxScore;
        }
    }
}
