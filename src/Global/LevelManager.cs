using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// The list of tracks (kept across scenes). The tracks come from the inspector array or from
// tracksFile, one track a line: sceneName;nonLocName;event types (RaceType names separated by
// commas, or All);laps by default;time trial lap time at skill 0;at skill 1;layout (the centre line's
// points "x,z" separated by spaces). '#' starts a comment.
public class LevelManager : MonoBehaviour
{
    // Size of the blank placeholder for the track images
    private const int ImageWidth = 512;
    private const int ImageHeight = 256;

    public TrackInfo[] tracks;
    public TextAsset tracksFile;

    private static LevelManager instance;

    public static LevelManager Instance
    {
        get { return instance; }
    }

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        if (tracksFile != null)
        {
            tracks = ParseTracks(tracksFile.text);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Track whose scene is levelName, or null
    public TrackInfo GetTrackInfo(string levelName)
    {
        return Array.Find(tracks, t => t.sceneName == levelName);
    }

    public int GetNumValidTracksForRaceType(RaceType raceType)
    {
        int count = 0;
        foreach (TrackInfo track in tracks)
        {
            if (track.IsValidForRaceType(raceType))
            {
                count++;
            }
        }
        return count;
    }

    // index-th track valid for the race type; index wraps around (also when negative) and is
    // written back wrapped. Null when no track allows the race type.
    public TrackInfo GetTrackFromRaceTypeAndIndex(RaceType raceType, ref int index)
    {
        int numValid = GetNumValidTracksForRaceType(raceType);
        if (numValid == 0)
        {
            return null;
        }

        index = ((index % numValid) + numValid) % numValid;

        int validIndex = 0;
        foreach (TrackInfo track in tracks)
        {
            if (track.IsValidForRaceType(raceType))
            {
                if (validIndex == index)
                {
                    return track;
                }
                validIndex++;
            }
        }

        return null;
    }

    public static TrackInfo[] ParseTracks(string text)
    {
        var list = new List<TrackInfo>();
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            string[] fields = line.Split(';');
            var track = new TrackInfo();
            track.sceneName = fields[0].Trim();
            track.nonLocName = fields[1].Trim();
            track.validEventTypes = ParseEventTypes(fields[2]);
            track.numLapsByDefault = int.Parse(fields[3], CultureInfo.InvariantCulture);
            track.timeTrialSkill0Time = float.Parse(fields[4], CultureInfo.InvariantCulture);
            track.timeTrialSkill1Time = float.Parse(fields[5], CultureInfo.InvariantCulture);
            track.layout = Array.ConvertAll(fields[6].Split(' ', StringSplitOptions.RemoveEmptyEntries), ParsePoint);
            track.image = new Texture2D(ImageWidth, ImageHeight, TextureFormat.RGBA32, false) { name = track.sceneName };
            track.loadingTextures = new[] { (Texture2D)track.image };
            list.Add(track);
        }

        return list.ToArray();
    }

    private static Vector3 ParsePoint(string field)
    {
        string[] xz = field.Split(',');
        return new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0.0f, float.Parse(xz[1], CultureInfo.InvariantCulture));
    }

    private static RaceTypeMask ParseEventTypes(string field)
    {
        if (field.Trim() == "All")
        {
            return RaceTypeMask.All;
        }

        int mask = 0;
        foreach (string name in field.Split(','))
        {
            var raceType = (RaceType)Enum.Parse(typeof(RaceType), name.Trim());
            mask |= 1 << (int)raceType;
        }
        return (RaceTypeMask)mask;
    }
}
