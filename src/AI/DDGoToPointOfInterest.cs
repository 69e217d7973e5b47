/*
 * Sends a destruction derby AI car toward the best placed power-up pickup. The constructor gathers
 * every PowerUpPickUp in the scene once, and a point counts only while its pickup is Idle.
 * Evaluate rescores the held point while active, and otherwise scans the list for the best valid
 * point to set its bid. EnterState locks that point and Update steers toward it. ExitState clears
 * it so that MustChangeState returns GoToCenter.
 */
using Shared;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AI
{
    public class DDGoToPointOfInterest : AIBaseState
    {
        public enum PointOfInterestType
        {
            PowerUp,

            Count
        }
        /// <summary>
        /// This is a value type, so clearing target.point leaves the list's copy untouched.
        /// </summary>
        public struct PointOfInterest
        {
            public PointOfInterestType type;
            public Transform point;

            /// <summary>
            /// Returns false for a null point and for any type but PowerUp; a PowerUp is valid only
            /// while its pickup reports Idle.
            /// </summary>
            public bool IsValid()
            {
                bool isValid = false;
                if(point != null)
                {
                    if(type == PointOfInterestType.PowerUp)
                    {
                        isValid = (point.GetComponent<PowerUpPickUp>().CurrState == PowerUpPickUp.State.Idle);
                    }
                }

                return isValid;
            }
        }

        /// <summary>
        /// Seconds of the base timer during which the active state bids a fixed 60.
        /// </summary>
        public const float MinTimeToStayInState = 2.5f;
        /// <summary>
        /// Seconds after the last run during which re-entry bids 0.
        /// </summary>
        public const float MinTimeToRepeatBehaviour = 5.0f;
        public const float MaxScore = 100.0f;
        public const float AngleForMaxScore = 15.0f;
        public const float AngleForMinScore = 45.0f;
        public const float DistForMaxScore = 30.0f;
        public const float DistForMinScore = 100.0f;
        public const float MinDistScoreMultiplier = 0.25f;
        public const float PlayerBackToUsFactor = 0.25f;
        public const float PlayerFrontToUsFactor = 0.5f;

        /// <summary>
        /// Filled once at construction, so pickups created later are not considered.
        /// </summary>
        private List<PointOfInterest> pointsOfInterest = new List<PointOfInterest>();
        /// <summary>
        /// The default struct has a null point, which every caller treats as no target.
        /// </summary>
        private PointOfInterest target;

        public override int TypeIdentifier { get => (int)AIDestructionDerbyStateType.GoToPointOfInterest; }

        public DDGoToPointOfInterest(DestructionDerbyStateMachine stateMachine) : base(stateMachine)
        {
            IdentifyPointsOfInterest();
        }

        public override int Evaluate()
        {
            int returnVal;
            if (stateMachine.CurrentState == TypeIdentifier)
            {
                // This also drops the point once its pickup leaves Idle, for example after being
                // collected.
                if (target.point == null || !target.IsValid())
                {
                    return 0;
                }
                else
                {
                    if (timer < MinTimeToStayInState)
                    {
                        return 60;
                    }
                    Vector3 aiPos = AIPlayer.transform.position;
                    Vector3 aiFwd = AIPlayer.transform.forward;
                    aiFwd.y = 0.0f;
                    if (aiFwd.sqrMagnitude > 1.0e-4f) { aiFwd.Normalize(); }
                    float score = GetScoreForPoint(target, aiPos, aiFwd) / MaxScore;
                    // A point scoring 50 normalizes to 0.5, and 0.5 × 30 = 15, so the bid is 25.
                    returnVal = 10 + Mathf.RoundToInt(score * 30.0f);
                }
            }
            else
            {
                float timeSinceLastTime = Time.timeSinceLevelLoad - lastTimeExecuted;
                if (timeSinceLastTime < MinTimeToRepeatBehaviour)
                {
                    return 0;
                }
                // The point found here is discarded; EnterState searches again on entry.
                FindBestFitPointOfInterest(out PointOfInterest bestPoi, out float bestScore);                
                float bestScoreNorm = bestScore / MaxScore;

                int minScore = 10;
                int maxScore = 30;
                // With no valid point the bid is 10 and with a perfect point it is 30, so this
                // beats GoToCenter's 20 only when bestScore exceeds 52.5.
                returnVal = minScore + Mathf.RoundToInt(bestScoreNorm * (maxScore - minScore));
            }

            return returnVal;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (target.point == null)
            {
                return;
            }

            AIPlayer aiPlayer = AIPlayer;
            Vector3 aiPos = aiPlayer.transform.position;
            Vector3 trgPos = target.point.position;

            Vector3 toTarget = trgPos - aiPos;
            toTarget.y = 0;
            if (toTarget.sqrMagnitude > 1.0e-4f) { toTarget.Normalize(); }
            else { toTarget = aiPlayer.transform.forward; }

            Vector3 ddTargetPos = aiPos + toTarget * DestructionDerbyStateMachine.DistAheadForTarget;
            float angleCos = Mathf.Clamp(Vector3.Dot(toTarget, aiPlayer.transform.forward), -1.0f, 1.0f);
            float radAngle = Mathf.Acos(angleCos);
            float angle = radAngle * Mathf.Rad2Deg;
            float ddTargetSpeed = aiPlayer.curvatureVsTargetSpeed.Evaluate(angle);

            aiPlayer.DDTargetPos = ddTargetPos;
            aiPlayer.DDTargetSpeed = ddTargetSpeed;
        }

        public override void EnterState()
        {
            // If no valid point scores above 0, target.point stays null and MustChangeState
            // switches to GoToCenter.
            FindBestFitPointOfInterest(out target, out float _);
            base.EnterState();
        }

        public override void ExitState()
        {
            target.point = null;
            base.ExitState();
        }

        public override int MustChangeState()
        {
            if (target.point == null)
            {
                return (int)AIDestructionDerbyStateType.GoToCenter;
            }
            else
            {
                return TypeIdentifier;
            }
        }

        private void IdentifyPointsOfInterest()
        {
            PowerUpPickUp[] powerUpsInWorld = GameObject.FindObjectsOfType<PowerUpPickUp>();
            for(int i = 0; i < powerUpsInWorld.Length; ++i)
            {
                PointOfInterest poi = new PointOfInterest();
                poi.point = powerUpsInWorld[i].transform;
                poi.type = PointOfInterestType.PowerUp;
                pointsOfInterest.Add(poi);
            }
        }

        /// <summary>
        /// A strict-greater scan over valid points only, so ties keep the earlier point.
        /// </summary>
        private void FindBestFitPointOfInterest(out PointOfInterest point, out float bestFitScore)
        {
            point = new PointOfInterest();
            bestFitScore = 0.0f;

            AIPlayer aiPlayer = AIPlayer;
            Vector3 aiPos = aiPlayer.transform.position;
            Vector3 aiFwd = aiPlayer.transform.forward;
            aiFwd.y = 0.0f;
            if (aiFwd.sqrMagnitude > 1.0e-4f) { aiFwd.Normalize(); }
            for (int i = 0; i < pointsOfInterest.Count; ++i)
            {
                PointOfInterest currPoint = pointsOfInterest[i];
                if (!currPoint.IsValid())
                {
                    continue;
                }
                float currScore = GetScoreForPoint(currPoint, aiPos, aiFwd);
                if (currScore > bestFitScore)
                {
                    bestFitScore = currScore;
                    point = currPoint;
                }
            }
        }

        /// <summary>
        /// The score is the angle term times the distance multiplier, scaled to 0–100; points have
        /// no heading, so there is no facing factor. A pickup 20 units straight ahead scores 1 × 1
        /// × 100 = 100.
        /// </summary>
        private float GetScoreForPoint(PointOfInterest pt, Vector3 pos, Vector3 fwd)
        {
            Vector3 toPt = pt.point.position - pos;
            toPt.y = 0.0f;
            float dist = toPt.magnitude;
            toPt *= 1.0f / dist;

            float angleCos = Vector3.Dot(toPt, fwd);
            float radAngle = Mathf.Acos(angleCos);
            float angle = radAngle * Mathf.Rad2Deg;

            float angleVariable = Mathf.Clamp01(1.0f - (angle - AngleForMaxScore) / (AngleForMinScore - AngleForMaxScore));
            float distVariable = Mathf.Clamp01(1.0f - (dist - DistForMaxScore) / (DistForMinScore - DistForMaxScore));
            float distMultiplier = Mathf.Lerp(MinDistScoreMultiplier, 1.0f, distVariable);
            return Mathf.Clamp01(angleVariable * distMultiplier) * MaxScore;
        }
    }
}
