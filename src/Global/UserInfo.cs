/*
 * Saves a user's profile and restores it. UserInfo bundles options, stats, achievements, career,
 * hints, vehicle paintjob choices and music settings, and writes them as one named object. On load
 * it reads each part back by name, restores career info last, and pushes the music settings into
 * the music manager when one exists. UserVehiclePreferences keeps one remembered paintjob per
 * vehicle for career and a separate copy for single races. Only the career map is saved, and
 * loading rebuilds both maps from the current vehicle list.
 */
using UnityEngine;
using System.Collections.Generic;
using Shared;
using Shared.Serialization;
using STC2;

public class UserInfo : BaseUserInfo
{
    /// <summary>
    /// The base class stores these as base-typed fields; the casts rely on Reset having assigned
    /// these concrete types.
    /// </summary>
    public OptionsInfo OptionsInfo { get { return (OptionsInfo)optionsInfo; } }

    public UserStats Stats { get { return (UserStats)userStats; } }
    
    public AchievementsManager AchievementsMgr { get { return (AchievementsManager)achievementsManager; } }

    public CareerUserInfo   careerInfo = new CareerUserInfo();
    public HintsStateInfo   hintsState = new HintsStateInfo();
    public UserVehiclePreferences vehiclePrefs = new UserVehiclePreferences();

    MusicUserInfo musicInfo = new MusicUserInfo();

    public UserInfo()
    {
        Reset();
    }

    /// <summary>
    /// Replaces only options, stats and achievements; career, hints, vehicle preferences and music
    /// info are left as they are. The constructor calls it, so the base fields are filled before
    /// first use.
    /// </summary>
    public void Reset()
    {
        optionsInfo   = new OptionsInfo();
        userStats     = new UserStats();
        achievementsManager = new AchievementsManager();
    }

    public void ResetProgress()
    {
        // Clears only career progress; options, stats and the other parts are kept.
        careerInfo.ResetProgress();
    }

    public void GoBackToInitialScreen()
    {
        // Inside a race, the race manager's UI handles the return. In menus, the game jumps to the
        // initial screen unless it is already there. The flag below is cleared in every case, even
        // when neither manager exists.
        var raceMgr = ObjectTracker.GetObject<RaceManager>();
        var menusMgr = ObjectTracker.GetObject<Menus.MenuManagerUUI>();
        if (raceMgr != null)
        {
            raceMgr.InGameUIMgr.GoBackToMenu();
        }
        else if (menusMgr != null && menusMgr.CurrScreenType != Menus.MenuScreenType.InitialScreen)
        {
            menusMgr.ChangeScreen(Menus.MenuScreenType.InitialScreen);
        }

        BaseGameSetupInfo.BaseInst.wantsToGoBackToInitialScreen = false;
    }

    public override void Serialize(IBasicSerializer serializer, string attribName)
    {
        STC2MusicManager musicMgr = STC2MusicManager.Instance;
        // The music state lives in the music manager, so it is copied into musicInfo right before
        // writing.
        musicInfo.FillInfo(musicMgr);

        serializer.StartObject(attribName);
        serializer.Serialize("optionsInfo", optionsInfo);
        serializer.Serialize("careerInfo",  careerInfo);
        serializer.Serialize("hintsState",  hintsState);
        serializer.Serialize("vehiclePrefs",vehiclePrefs);
        serializer.Serialize("musicInfo",   musicInfo);
        serializer.Serialize("userStats", userStats);
        serializer.EndObject(attribName);
    }

    public override bool Deserialize(IBasicDeserializer deserializer)
    {
        bool deserializationOk = true;
        // The call sits on the left of &&, so every field is still read after an earlier failure;
        // the flag only records that something failed.
        deserializationOk = deserializer.Deserialize("optionsInfo", optionsInfo)    && deserializationOk;
        deserializationOk = deserializer.Deserialize("hintsState", hintsState)      && deserializationOk;
        deserializationOk = deserializer.Deserialize("vehiclePrefs", vehiclePrefs)  && deserializationOk;
        deserializationOk = deserializer.Deserialize("musicInfo", musicInfo)        && deserializationOk;
        deserializationOk = deserializer.Deserialize("userStats", userStats)        && deserializationOk;

        // Careerinfo must always be the last one in here, so all Init inits that require other information work correctly
        bool foundCareerInfo = deserializer.Deserialize("careerInfo",  careerInfo);
        // A save without careerInfo gets a freshly initialised career, but the method still
        // reports failure.
        if (!foundCareerInfo)
        {
            careerInfo.Init();
        }
        deserializationOk = foundCareerInfo && deserializationOk;
        
        STC2MusicManager musicMgr = STC2MusicManager.Instance;
        // The loaded music preferences are applied only when a music manager exists; otherwise
        // they stay in musicInfo.
        if (musicMgr != null)
        {
            musicMgr.UpdateUserPrefs(musicInfo);
        }

        return deserializationOk;
    }
}

public class UserVehiclePreferences : ISerializable
{
	// Stores the paintjob selected for each one of the vehicles so each time the user plays, the last paintjob choice shows up.
    Dictionary<string, string> paintjobPerVehicle = new Dictionary<string, string>();

	// Paintjobs selected for single race. These paintjobs are not saved, but they're recovered from the last state created on an App. run.
    Dictionary<string, string> singleRacePaintjobs = new Dictionary<string, string>();

    public UserVehiclePreferences()
    { }

    public void Build()
    {
        // Keys come from the vehicle list at call time. Each key maps to the vehicle's first
        // paintjob name, or to an empty string when the vehicle has none.
        paintjobPerVehicle.Clear();

        foreach (VehicleInfo vehicleInfo in VehicleManager.Instance.vehicles)
        {
            string vehicleId = vehicleInfo.id;
            string paintjobId = "";
            if (vehicleInfo.paintjobs != null && vehicleInfo.paintjobs.Length > 0)
            {
                // Default paintjob is the first one in the array.
                paintjobId = vehicleInfo.paintjobs[0].name;
            }

            paintjobPerVehicle[vehicleId] = paintjobId;
        }

        // The single-race map starts as a copy, so later single-race changes don't touch the
        // career choices.
        singleRacePaintjobs = new Dictionary<string, string>(paintjobPerVehicle);
    }

    public string GetDefaultPaintjobForVehicleInCareer(string vehicleId)
    {
        string paintjob;
        // TryGetValue leaves paintjob null for an unknown vehicle, and that null becomes an empty
        // string, so callers get "" rather than null.
        paintjobPerVehicle.TryGetValue(vehicleId, out paintjob);
        if (paintjob == null)
        {
            paintjob = "";
        }

        return paintjob;
    }

    public void SetDefaultPaintjobForVehicleInCareer(string vehicleId, string paintjob)
    {
        // A career choice also becomes the single-race default; the single-race setter touches
        // only its own map.
        paintjobPerVehicle[vehicleId] = paintjob;
        singleRacePaintjobs[vehicleId] = paintjob;
    }

    public string GetDefaultPaintjobForVehicleSingleRace(string vehicleId)
    {
        string paintjob;
        singleRacePaintjobs.TryGetValue(vehicleId, out paintjob);
        if (paintjob == null)
        {
            paintjob = "";
        }

        return paintjob;
    }

    public void SetDefaultPaintjobForVehicleSingleRace(string vehicleId, string paintjob)
    {
        singleRacePaintjobs[vehicleId] = paintjob;
    }

    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);
        foreach (var kvPair in paintjobPerVehicle)
        {
            // Each vehicle is written as a flat key inside the object, such as
            // paintjobPerVehicle[id]. singleRacePaintjobs is not written.
            string keyName = string.Format("paintjobPerVehicle[{0}]", kvPair.Key);
            serializer.Serialize(keyName, kvPair.Value);
        }
        serializer.EndObject(attribName);
    }

    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool success = true;

        // Build resets every vehicle to its default first, so the loop below asks only for
        // vehicles that exist now. Saved entries for vehicles no longer listed are never read, and
        // each lookup starts from the default passed in by ref.
        Build();

        VehicleManager vehicleMgr = VehicleManager.Instance;

        // -- first deserialize then check that the value is ok
        // -- first store the deserialized values, once we've deserialized all

        var deserializedPaintjobsPerVehicle = new List<KeyValuePair<string, string>>(vehicleMgr.vehicles.Length);
        // Results are gathered in a list and written back afterwards, so the dictionary is not
        // modified while it is being enumerated.
        foreach (var kvPair in paintjobPerVehicle)
        {
            string vehicleId = kvPair.Key;
            string keyName = string.Format("paintjobPerVehicle[{0}]", vehicleId);

            string paintjob = kvPair.Value;
            success = deserializer.Deserialize(keyName, ref paintjob) && success;

            VehicleInfo vehInfo = vehicleMgr.GetVehicleInfo(vehicleId);
            PaintjobInfo pjInfo = vehInfo?.GetPaintjob(paintjob);
            if (pjInfo == null && vehInfo != null && vehInfo.paintjobs.Length > 0)
            {
                // default paintjob is the first available one in the array
                paintjob = vehInfo.paintjobs[0].name;
            }

            deserializedPaintjobsPerVehicle.Add(new KeyValuePair<string, string>(vehicleId, paintjob));
        }

        foreach (var kvPair in deserializedPaintjobsPerVehicle)
        {
            string vehicleId = kvPair.Key;
            string paintjob = kvPair.Value;
            paintjobPerVehicle[vehicleId] = paintjob;
        }

        // On every load, the single-race choices are reset to the loaded career choices.
        singleRacePaintjobs = new Dictionary<string, string>(paintjobPerVehicle);

        return success;
    }
}
