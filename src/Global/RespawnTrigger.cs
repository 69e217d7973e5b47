/*
 * Trigger volume that respawns cars on entry (when respawnOnEnter is set) and again once a car has
 * stayed inside for timeInTriggerToRespawn seconds. It keeps a list that pairs each player inside
 * with the time that player has spent there, and the physics trigger callbacks update it.
 * Colliders on the PowerUps layer are ignored on enter and stay. Players are found through the
 * parent hierarchy of the touching collider, so all the colliders of one car share one entry.
 */
using System.Collections.Generic;

using UnityEngine;

using Vehicle;

public class RespawnTrigger : MonoBehaviour {
    /// <summary>
    /// Stored by value in a list, so each update copies an entry out, changes the copy and writes
    /// it back.
    /// </summary>
    public struct PairPlayerTime {
        public LogicPlayer player;
        public float timeInTrigger;

        public PairPlayerTime(LogicPlayer player, float time) {
            this.player = player;
            timeInTrigger = time;
        }
    }

    public bool respawnOnEnter = true;
    public float timeInTriggerToRespawn = 1.0f;
    public float timeToRespawn = 1.0f;

    private List<PairPlayerTime> carsInTrigger = new List<PairPlayerTime>();
    /// <summary>
    /// Fallback layer index used until Start resolves the PowerUps layer by name.
    /// </summary>
    private int powerUpsLayer = 19;

    void Start() {
        powerUpsLayer = LayerMask.NameToLayer("PowerUps");
    }

    void OnDrawGizmos() {

        Gizmos.color = new Color(1.0f, 0.7f, 0.7f, 0.5f);
        Gizmos.matrix = this.transform.localToWorldMatrix;
        //Collider.bounds only calculates axis aligned -_-; (and makes me exercise my trig skills!)
        var b = GetComponent<BoxCollider>();
        if (b != null) {
            Gizmos.DrawCube(b.center, b.size);
        }
        var s = GetComponent<SphereCollider>();
        if(s != null) {
            Gizmos.DrawSphere(s.center, s.radius);
        }
    }

    void OnTriggerEnter(Collider other) {
        LogicPlayer player = other.GetComponentInParent<LogicPlayer>();
        if (player != null && other.gameObject.layer != powerUpsLayer) {
            if (respawnOnEnter) {
                player.RespawnCarInTime(timeToRespawn);
            }

            // Starts or restarts the player's clock at zero, even when another collider of the
            // same car already created an entry.
            SetTimeCarInTrigger(player, 0.0f);
        }
    }

    void OnTriggerStay(Collider other) {
        LogicPlayer player = other.GetComponentInParent<LogicPlayer>();
        if (player != null && other.gameObject.layer != powerUpsLayer) {
            // Stay runs once per physics step for each overlapping collider, so every call adds
            // one fixed step to the player's time.
            float dt = Time.fixedDeltaTime;
            int idx = GetPlayerInfoIndex(player);
            if(idx>=0) {
                PairPlayerTime pairPlayerTime = carsInTrigger[idx];
                pairPlayerTime.timeInTrigger += dt;
                carsInTrigger[idx] = pairPlayerTime;

                // The time is not reset after a respawn request, so RespawnCarInTime is called
                // again on every later step while the car stays inside.
                if(pairPlayerTime.timeInTrigger >= timeInTriggerToRespawn) {
                    player.RespawnCarInTime(timeToRespawn);
                }
            }
            else {
                // A player with no entry here, for example after one of its colliders left, is
                // added back with one step already counted.
                SetTimeCarInTrigger(player, dt);
            }
        }
    }

    void OnTriggerExit(Collider other) {
        LogicPlayer player = other.GetComponentInParent<LogicPlayer>();
        // No layer filter here, so any collider of the player that leaves removes the player's
        // entry.
        if (player != null) {
            int idx = GetPlayerInfoIndex(player);
            if (idx >= 0) {
                carsInTrigger.RemoveAt(idx);
            }
        }
    }

    private void SetTimeCarInTrigger(LogicPlayer player, float time) {
        int idx = GetPlayerInfoIndex(player);
        if(idx<0) {
            PairPlayerTime pairPlayerTime = new PairPlayerTime(player, time);
            carsInTrigger.Add(pairPlayerTime);
        }
        else {
            PairPlayerTime pairPlayerTime = carsInTrigger[idx];
            pairPlayerTime.timeInTrigger = time;
            carsInTrigger[idx] = pairPlayerTime;
        }
    }

    private int GetPlayerInfoIndex(LogicPlayer player) {
        int idx = -1;
        // Linear search that stops at the first match; it returns -1 when the player is not
        // tracked.
        for (int i = 0; idx < 0 && i < carsInTrigger.Count; i++) {
            if (carsInTrigger[i].player == player) {
                idx = i;
            }
        }

        return idx;
    }
}
