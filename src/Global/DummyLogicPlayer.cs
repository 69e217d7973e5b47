using UnityEngine;
using Vehicle;

public class DummyLogicPlayer : LogicPlayer {
    // the dummy car has to stay near the player for a little bit before respawning
    float farFromPlayerTimer;

    public override void DoSyncUpdate(float dt) {
        base.DoSyncUpdate(dt);

        UpdateDummyPosAlongTrack();

        CheckIfMustRespawn(dt);
    }

    protected override void FindRespawnPosition(out Vector3 pos, out Vector3 dir, out float speed) {
        // in destruction derby mode, find respawn pos near human players

        RaceType raceType = GameSetupInfo.Instance.eventSetup.eventType;
        DummyCarManager dummyMgr = raceMgr.DummyCarMgr;
        if(raceType != RaceType.Destruction || dummyMgr == null) {
            base.FindRespawnPosition(out pos, out dir, out speed);
            return;
        }

        RespawnInfo respawnInfo = VehicleManager.Instance.respawnInfo;
        speed = respawnInfo.defaultRespawnSpeed;

        float distToRespawn = dummyMgr.DistanceNextRespawn;

        // find reference
        float currProgress = raceMgr.LocalPlayersCars[0].Player.CurrentProgress;
        for(int i = 1; i < raceMgr.LocalPlayersCars.Count; ++i) {
            RaceCar carLoop = raceMgr.LocalPlayersCars[i];

            float progressLoop = carLoop.Player.CurrentProgress;
            if((distToRespawn > 0.0f && progressLoop > currProgress) || (distToRespawn < 0.0f && progressLoop < currProgress))
                currProgress = progressLoop;
        }

        // figure out the displacement from the player pos
        float deltaProgress = distToRespawn / aiTrack.TotalTrackDistance;

        // calculate target progress
        float targetProgress = currProgress + deltaProgress;

        // found in a respawn pos

        // get the world pos first
        if(targetProgress < 0.0f)
            targetProgress += 1.0f;
        else if(targetProgress > 1.0f)
            targetProgress %= 1.0f;

        logicTrack.GetLinkAndLocalUV(new Vector2(0.5f, targetProgress), out lastValidLink, out lastValidLinkUV);
        float localV = lastValidLinkUV.y;

        Vector3 worldSearchPos = lastValidLink.GetPoint(new Vector2(0.5f, localV));

        // now find the ai link respective to the world pos found
        aiTrack.FindTrackPositionAllTrack(worldSearchPos, out lastAILink, out lastAILinkUV);
        localV = lastAILinkUV.y;

        float distAheadToRespawn = 0.0f;

        // if this link cannot respawn cars, try to move forward to find another length to respawn
        // always move forward, doesn't matter if distance to respawn is negative or positive
        if(!lastAILink.CanRespawn(localV)) {
            bool foundRespawn = false;
            for(int attempts = 0; !foundRespawn && attempts < 10; ++attempts) {
                // first try at least to finish this link and see if it can respawn for the rest of way
                if(localV < 0.5f) {
                    // we are already in the first half, so just expect to respawn at u = 0.51
                    distAheadToRespawn += lastAILink.Length * (0.51f - localV);
                    localV = 0.51f;
                } else {
                    // not possible to respawn in first half, try to respawn in second link
                    distAheadToRespawn += lastAILink.Length * (1.0f - localV);

                    localV = 0.51f;
                    lastAILink = lastAILink.NextLinks[0];

                    distAheadToRespawn += 0.51f * lastAILink.Length;
                }
                foundRespawn = lastAILink.CanRespawn(localV);
            }

            // give respawn speed based on dist ahead
            speed = speed + respawnInfo.distAheadToRespawnSpeedFactor * distAheadToRespawn;
            if(speed < respawnInfo.minSpeedToRespawnMoving)
                speed = 0.0f;
        }

        // x distance is actually how much from the middle to spawn
        float linkDist = UnityEngine.Random.Range(0.25f, 0.75f);

        lastAILinkUV = new Vector2(linkDist, localV);

        pos = lastAILink.GetPoint(lastAILinkUV);
        dir = lastAILink.DirectionNormalized;

        // refresh last re logic link
        if(!finishedRace) {
            Vector2 deltaUV = logicTrack.UpdateTrackPosition(pos, ref lastValidLink, ref lastValidLinkUV, 5);
            currentProgress = Mathf.Max(currentProgress, currLap + deltaUV.y);
        }

        RaycastHit h;
        if(Physics.Raycast(new Ray(pos + new Vector3(0.0f, 10.0f, 0.0f), new Vector3(0.0f, -1.0f, 0.0f)), out h, 10.0f, car.GroundLayerMask, QueryTriggerInteraction.Ignore)) {
            pos = h.point + respawnOffset;
        }

        // finally go forward again to make the car point forward
        if(raceType != RaceType.DestructionDerby) {
            AITrackLink refLink = lastAILink;
            var refUV = lastAILinkUV;

            // fixed forward distance
            AITrackLink.MoveForward(ref refLink, ref refUV, 100.0f, car.AIPlayer);

            // get the world pos and then try to match. this gets more precision for the direction
            Vector3 refPos = refLink.GetPoint(refUV);
            dir = (refPos - pos).normalized;
        }
    }

    void CheckIfMustRespawn(float dt) {
        if(!gameObject.activeInHierarchy)
            return;

        // check distance to player (use speed progress)
        RaceCar refCar;
        float distToRefPlayer;
        FindNearestReferenceCar(out refCar, out distToRefPlayer);

        // if far from player, increase timer
        if(distToRefPlayer >= DummyCarManager.MaxDistanceToStayFromPlayer)
            farFromPlayerTimer += dt;
        else
            farFromPlayerTimer = 0.0f;

        // if timer is over threshold, respawn the car ahead
        if(farFromPlayerTimer >= DummyCarManager.MaxTimeToStayOutOfDistToRespawn) {
            farFromPlayerTimer = 0.0f;

            DummyCarManager dummyMgr = raceMgr.DummyCarMgr;
            if(dummyMgr != null) {
                dummyMgr.HideCar(car);
            } else {
                RespawnCarInTime(0.0f);
            }
        }
    }

    public void FindNearestReferenceCar(out RaceCar refCar, out float distToRefPlayer) {
        // get distance in meters
        float totalTrackDistance = aiTrack.TotalTrackDistance;
        float myDist = (currentProgress % 1.0f) * totalTrackDistance;

        // start comparing with first car
        refCar = raceMgr.LocalPlayersCars[0];

        float otherDist = (refCar.Player.CurrentProgress % 1.0f) * totalTrackDistance;
        distToRefPlayer = Mathf.Abs(otherDist - myDist);

        // check if dist is to close to wrap around
        distToRefPlayer = Mathf.Min(distToRefPlayer, Mathf.Abs(distToRefPlayer - totalTrackDistance));

        // check the rest of the cars
        for(int i = 1; i < raceMgr.LocalPlayersCars.Count; ++i) {
            RaceCar carLoop = raceMgr.LocalPlayersCars[i];

            float otherDistLoop = (carLoop.Player.CurrentProgress % 1.0f) * totalTrackDistance;
            float distLoop = Mathf.Abs(otherDistLoop - myDist);

            // check if dist is to close to wrap around
            distLoop = Mathf.Min(distLoop, Mathf.Abs(distLoop - totalTrackDistance));

            // if new dist is better, select this car as ref
            if(distLoop < distToRefPlayer) {
                refCar = carLoop;
                distToRefPlayer = distLoop;
            }
        }
    }

    void UpdateDummyPosAlongTrack() {
        Vector2 posDelta = logicTrack.UpdateTrackPosition(carPos, ref asyncLastValidLink, ref asyncLastValidLinkUV, 2, true);
        currentProgress = posDelta.y;
    }
}
