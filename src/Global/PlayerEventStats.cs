/*
 * Tracks one player's event statistics; only damage received and wreck count are updated here, via
 * a car-damage subscription made at construction and removed by UnregisterToEvents.
 */
using UnityEngine;

public class PlayerEventStats
{
    public float racedDistance;
    public int numWreckedPlayers;
    public int timesWrecked;
    public int numDummyCarsWrecked;
    public float totalDamageDone;
    public float totalDamageReceived;

    // Private
    LogicPlayer player;

    // Properties
    public LogicPlayer Player
    {
        get{ return player; }
    }

    public PlayerEventStats(LogicPlayer player)
    {
        this.player = player;
        // A null player gets no subscription, so UnregisterToEvents must not be called then.
        if (player != null)
        {
            RegisterToEvents();
        }
    }

    void RegisterToEvents()
    {
        player.GetComponent<Vehicle.RaceCarDestruction>().CarReceivedDamage += OnCarReceivedDamage;
    }

    public void UnregisterToEvents()
    {
        player.GetComponent<Vehicle.RaceCarDestruction>().CarReceivedDamage -= OnCarReceivedDamage;
    }

    void OnCarReceivedDamage(float dmgDone, bool isCarDestroyed)
    {
        totalDamageReceived += dmgDone;
        // A destroying hit adds its damage and counts one wreck.
        if (isCarDestroyed)
        {
            timesWrecked++;
        }
    }
}
