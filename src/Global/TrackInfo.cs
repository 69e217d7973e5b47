using System;
using UnityEngine;
using Shared.Menus;

// One track of the game and the scene that holds it.
[Serializable]
public class TrackInfo
{
    public string sceneName = "";
    public string nonLocName = "";

    // Event types that can be held on this track
    public RaceTypeMask validEventTypes = RaceTypeMask.All;

    public int numLapsByDefault = 3;

    // Lap times of a career AI of skill 0 and of skill 1 (career time trials are faked from them)
    public float timeTrialSkill0Time = 60.0f;
    public float timeTrialSkill1Time = 45.0f;

    // The track's centre line: a closed ring of points in race order, the start line on the first
    public Vector3[] layout = new Vector3[0];

    public Texture image;
    public Texture2D[] loadingTextures;

    public string LocalizedName
    {
        get { return LocalizationManager.Get(nonLocName); }
    }

    public bool IsValidForRaceType(RaceType raceType)
    {
        return ((int)validEventTypes & (1 << (int)raceType)) != 0;
    }
}
