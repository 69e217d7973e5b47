/*
 * Holds each player's race outcome and ranks the players. RaceResults.PrepareResultsStructure
 * creates one PlayerResultInfo per entry in the setup's player list. The race then fills in times,
 * laps, elimination and stats. One of the Sort methods then copies the array into PlayersSorted,
 * ordered by the comparer that fits the event type. The playerResults array keeps setup order, so
 * it stays indexable by playerIndex, and both collections share the same objects.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlayerResultInfo
{
    public int playerIndex = -1;
    public int finalPosition = -1;
    public string name = "";
    public string vehicleId = "";
    public float totalRaceTime;

    public List<float> lapTimes = new List<float>();

    public float FastestLap
    {
        get
        {
            // Starts from the total race time, so with no recorded laps the total is returned.
            // With laps of 31.2 and 29.8 and a total of 61.0, the result is 29.8.
            float fastestLapTime = totalRaceTime;
            for (int i=0; i<lapTimes.Count; i++)
            {
                fastestLapTime = Mathf.Min(fastestLapTime, lapTimes[i]);
            }
            return fastestLapTime;
        }
    }

    public bool eliminated;
    public PlayerEventStats stats;

    /// <summary>
    /// Ascending by total time, for use with List.Sort. List.Sort is not stable, so players with
    /// equal times can come out in either order.
    /// </summary>
    public static int SortLowerTimesBetter(PlayerResultInfo a, PlayerResultInfo b)
    {
        int cmp = 0;
        
        if (a.totalRaceTime < b.totalRaceTime)
        {
            cmp = -1;
        }
        else if (a.totalRaceTime > b.totalRaceTime)
        {
            cmp = 1;
        }
        else
        {            
            cmp = 0;
        }

        return cmp;
    }


    public static int SortLowerLapTimesBetter(PlayerResultInfo a, PlayerResultInfo b)
    {
        int cmp = 0;

        // FastestLap scans all of lapTimes on every access, so each value is read once per
        // comparison.
        float aFastestLap = a.FastestLap;
        float bFastestLap = b.FastestLap;

        if (aFastestLap < bFastestLap)
        {
            cmp = -1;
        }
        else if (aFastestLap > bFastestLap)
        {
            cmp = 1;
        }
        else
        {
            cmp = 0;
        }

        return cmp;
    }

    /// <summary>
    /// The mirror of SortLowerTimesBetter: descending, so the longest total time ranks first.
    /// </summary>
    public static int SortHigherTimesBetter(PlayerResultInfo a, PlayerResultInfo b)
    {
        int cmp = 0;

        if (a.totalRaceTime > b.totalRaceTime)
        {
            cmp = -1;
        }
        else if (a.totalRaceTime < b.totalRaceTime)
        {
            cmp = 1;
        }
        else
        {
            cmp = 0;
        }

        return cmp;
    }

    public static int SortDemolitionDerbyInfo(PlayerResultInfo a, PlayerResultInfo b)
    {
        return RaceManager.ComparePlayersDemolitionDerby(a.stats, b.stats);
    }

    public static int SortDestructionInfo(PlayerResultInfo a, PlayerResultInfo b)
    {
        return RaceManager.ComparePlayersDestruction(a.stats, b.stats);
    }

    public static int SortDeathRaceInfo(PlayerResultInfo a, PlayerResultInfo b)
    {
        // a eliminated and b not, a is worse ==> a after b
        // a not eliminated and b yes, a is better ==> a before b
        // otherwise
        //      if a is not eliminated:   lowest race time wins - a before b - if identical: same (should be a draw)
        //      if a is eliminated:       longest race time wins - a after b - if identical same (should be a draw)
        int cmp = 0;

        if (a.eliminated && !b.eliminated)
        {
            cmp = 1;
        }
        else if (!a.eliminated && b.eliminated)
        {
            cmp = -1;
        }
        else if (a.eliminated && b.eliminated)
        {
            // For two eliminated players a longer time means they lasted longer. With a eliminated
            // at 30 s and b at 45 s, the result is 1 and b is placed ahead.
            if (a.totalRaceTime < b.totalRaceTime)
            {
                cmp = 1;
            }
            else if (a.totalRaceTime > b.totalRaceTime)
            {
                cmp = -1;
            }
            else
            {
                cmp = 0;
            }
        }
        else
        {
            if (a.totalRaceTime < b.totalRaceTime)
            {
                cmp = -1;
            }
            else if (a.totalRaceTime > b.totalRaceTime)
            {
                cmp = 1;
            }
            else
            {
                cmp = 0;
            }
        }

        return cmp;
    }
}

public class RaceResults
{
    public enum GameFinishReason
    {
        Invalid = -1,
        EventFinished = 0,
        ExitThroughMenus,
        AcceptedInvite,
        Count
    }

    /// <summary>
    /// Holds one entry per setup player, in setup order. It is null until PrepareResultsStructure
    /// runs, and every Sort method reads it.
    /// </summary>
    public PlayerResultInfo[] playerResults;

    private List<PlayerResultInfo> playersSorted;
    /// <summary>
    /// Null until one of the Sort methods has run; each call replaces it with a fresh list.
    /// </summary>
    public List<PlayerResultInfo> PlayersSorted { get { return playersSorted; } }

    public GameFinishReason exitReason = GameFinishReason.Invalid;

    public RaceResults()
    { }

    public void PrepareResultsStructure(GameSetupInfo setupInfo)
    {
        int numPlayers = setupInfo.players.Length;
        playerResults = new PlayerResultInfo[numPlayers];
        for (int i = 0; i < numPlayers; i++)
        {
            playerResults[i] = new PlayerResultInfo();
            playerResults[i].playerIndex = i;
            playerResults[i].name = setupInfo.players[i].name;
            playerResults[i].vehicleId = setupInfo.players[i].vehicleInfo.vehicleId;
        }
    }

    public void SortPlayerResultsUsingTime(bool lowerTimesBetter)
    {
        // Copying into a new list leaves playerResults in setup order, while the sorted list holds
        // the same objects.
        playersSorted = new List<PlayerResultInfo>(playerResults);
        if (lowerTimesBetter)
        {
            playersSorted.Sort(PlayerResultInfo.SortLowerTimesBetter);
        }
        else
        {
            playersSorted.Sort(PlayerResultInfo.SortHigherTimesBetter);            
        }
    }

    public void SortPlayerResultsUsingFastestLapTime()
    {
        playersSorted = new List<PlayerResultInfo>(playerResults);
        playersSorted.Sort(PlayerResultInfo.SortLowerLapTimesBetter);
    }

    public void SortPlayerResultsUsingDestructionDerbyInfo()
    {
        playersSorted = new List<PlayerResultInfo>(playerResults);
        playersSorted.Sort(PlayerResultInfo.SortDemolitionDerbyInfo);
    }

    public void SortPlayerResultsUsingDestructionInfo()
    {
        playersSorted = new List<PlayerResultInfo>(playerResults);
        playersSorted.Sort(PlayerResultInfo.SortDestructionInfo);
    }

    public void SortPlayerResultsUsingDeathRaceInfo()
    {
        playersSorted = new List<PlayerResultInfo>(playerResults);
        playersSorted.Sort(PlayerResultInfo.SortDeathRaceInfo);
    }
}
