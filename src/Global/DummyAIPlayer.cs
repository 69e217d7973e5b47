/*
 * An AIPlayer that keeps the base behaviour except in Destruction races, where it tracks the
 * nearest reference car through DummyLogicPlayer and drives relative to it. Each update sets skill
 * from the distance to that car, and CalculateTargetSpeed uses skill to cap the curvature-based
 * speed around the reference car's speed; lanes are picked at random.
 */
using UnityEngine;
using Vehicle;
using Shared;

public class DummyAIPlayer : AIPlayer
{
    [Header("Dummy AI Parameters")]
    public float idealMinDistToRefPlayer = -2.0f;
    public float idealMaxDistToRefPlayer = 6.0f;
    public float distToRefPlayerForMaxSkill = -50.0f;
    public float distToRefPlayerForMinSkill = 55.0f;
    public float maxTargetSpeedDiffBasedOnSkill = 150.0f;
    public float minTargetSpeed = 150.0f;
    public float maxLaneDist = 0.25f;

    DummyLogicPlayer dummyPlayer = null;
    RaceCar referencePlayer = null;
    float refPlayerDist = 0.0f;

    public override void Init(RaceCar car, PlayerSetupInfo playerInfo)
    {
        base.Init(car, playerInfo);

        // DoUpdate in Destruction races calls into this component, so the car needs a
        // DummyLogicPlayer.
        dummyPlayer = car.GetComponent<DummyLogicPlayer>();
    }

    public override void DoUpdate()
    {
        if(GameSetupInfo.Instance.eventSetup.eventType != RaceType.Destruction)
        {
            // destruction race has extra behaviour
            base.DoUpdate();
            return;
        }

        float deltaTime = Time.deltaTime;

        {
            // Runs first because UpdateSkill and CalculateTargetSpeed read referencePlayer and
            // refPlayerDist in this same update.
            dummyPlayer.FindNearestReferenceCar(out referencePlayer, out refPlayerDist);

            UpdateSkill();

            UpdateLane();
            CalculateTargetPos();
            CalculateTargetSpeed();

            UpdateDrifting();
            UpdateObstacleAvoidance(false);

            UpdateMustRespawn(deltaTime);
        }
    }

    protected override void RecalculateLane(float raceTime)
    {
        usingInitialRaceLane = false;

        // Lane magnitude is uniform below maxLaneDist with a random sign: normFactor 0.4, sign -1
        // and maxLaneDist 0.25 give lane -0.1.
        float normFactor = (float)random.NextDouble();
        float sign = (random.Next() % 2 == 0) ? -1.0f : 1.0f;
        lane = maxLaneDist * sign * normFactor;
        float timeToReevaluate = Mathf.Lerp(minTimeForReevaluatingLane, maxTimeForReevaluatingLane, (float)random.NextDouble());
        nextLaneSelectionTime = raceTime + timeToReevaluate;
    }

    protected override void CalculateTargetSpeed()
    {
        var link = CurrLink;
        if (link != null && !link.ForceFullThrottle)
        {
            CalculateCurvatureAhead();

            float realAngle = Mathf.Max(Mathf.Abs(targetAngleVel), curvatureAhead);
            if (wantToDrift)
            {
                realAngle *= angleFactorForTargetSpeedWhenDrifting;
            }

            targetSpeed = curvatureVsTargetSpeed.Evaluate(realAngle);

            // the higher the skill the closer the speed will get to the referece
            if (referencePlayer != null)
            {
                float refSpeed = referencePlayer.GroundSpeed.MsToKmh();
                // Skill 0 aims 150 below the reference speed and skill 1 aims 150 above; at 200
                // km/h and skill 0.5 the cap is 200, never below minTargetSpeed, and Min only
                // lowers the curvature speed.
                float minSpeed = Mathf.Lerp(refSpeed - maxTargetSpeedDiffBasedOnSkill, refSpeed + maxTargetSpeedDiffBasedOnSkill, skill);
                minSpeed = Mathf.Max(minSpeed, minTargetSpeed);
                targetSpeed = Mathf.Min(targetSpeed, minSpeed);
            }

            targetSpeed = Mathf.Min(targetSpeed, link.GetMaxSpeed(CurrLinkUV.y));
        }
        else
        {
            // full throttle
            targetSpeed = 1000.0f;
        }
    }

    /// <summary>
    /// Skill is 0.5 between the ideal distances, falls linearly to 0 beyond idealMax and rises to 1
    /// below idealMin; both factors are clamped.
    /// </summary>
    private void UpdateSkill()
    {
        // if further away decrease skill
        if (refPlayerDist > idealMaxDistToRefPlayer)
        {
            // decrase skill
            float normFactor = Mathf.Clamp01((refPlayerDist - idealMaxDistToRefPlayer) / (distToRefPlayerForMinSkill - idealMaxDistToRefPlayer));
            // With the defaults, refPlayerDist 30.5 gives (30.5 - 6) / (55 - 6) = 0.5 and skill
            // 0.25.
            skill = Mathf.Lerp(0.5f, 0.0f, normFactor);
        }
        else if(refPlayerDist < idealMinDistToRefPlayer)
        {
            // increase skill
            float normFactor = Mathf.Clamp01((refPlayerDist - idealMinDistToRefPlayer) / (distToRefPlayerForMaxSkill - idealMinDistToRefPlayer));
            // Both terms are negative here: refPlayerDist -26 gives (-26 + 2) / (-50 + 2) = 0.5
            // and skill 0.75.
            skill = Mathf.Lerp(0.5f, 1.0f, normFactor);
        }
        else
        {
            // ideal, no change
            skill = 0.5f;
        }
    }
}
