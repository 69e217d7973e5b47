/*
 * Maps race types, vehicle class flags and upgrade types to display text by building localization
 * keys and passing them to Shared.Menus.LocalizationManager.Get. Race types use fixed key tables
 * for names and descriptions. Vehicle classes are treated as bit flags and are either joined into
 * a comma-separated list or reduced to a single label. Upgrade keys are derived from the enum
 * member name. EventSetupInfo holds the choices for one event and gives defaults for vehicle class
 * and difficulty.
 */
using Shared;
using UnityEngine;


public static class GameEnums
{
    /// <summary>
    /// Each of the seven listed race types maps to its own title key; any other value yields an
    /// empty string without calling the localizer.
    /// </summary>
    public static string GetLocalizedRaceTypeName(RaceType raceType)
    {
        string typeName;

        switch (raceType)
        {
            case RaceType.BattleRace:
                typeName = Shared.Menus.LocalizationManager.Get("BATTLE_RACE");
                break;
            case RaceType.NormalRace:
                typeName = Shared.Menus.LocalizationManager.Get("RACE_TITLE");
                break;
            case RaceType.Elimination:
                typeName = Shared.Menus.LocalizationManager.Get("ELIMINATION_TITLE");
                break;
            case RaceType.TimeTrial:
                typeName = Shared.Menus.LocalizationManager.Get("TIME_TRIAL_TITLE");
                break;
            case RaceType.DestructionDerby:
                typeName = Shared.Menus.LocalizationManager.Get("DESTRUCTION_DERBY_TITLE");
                break;
            case RaceType.Destruction:
                typeName = Shared.Menus.LocalizationManager.Get("DESTRUCTION_TITLE");
                break;
            case RaceType.DeathRace:
                typeName = Shared.Menus.LocalizationManager.Get("DEATH_RACE_TITLE");
                break;
            default:
                typeName = "";
                break;
        }

        return typeName;
    }

    /// <summary>
    /// Covers the same seven cases as GetLocalizedRaceTypeName but uses description keys; unmatched
    /// values also give an empty string.
    /// </summary>
    public static string GetLocalizedRaceTypeDesc(RaceType raceType)
    {
        string typeDesc;

        switch (raceType)
        {
            case RaceType.BattleRace:
                typeDesc = Shared.Menus.LocalizationManager.Get("BATTLE_RACE_DESC");
                break;
            case RaceType.NormalRace:
                typeDesc = Shared.Menus.LocalizationManager.Get("RACE_DESC");
                break;
            case RaceType.Elimination:
                typeDesc = Shared.Menus.LocalizationManager.Get("ELIMINATION_DESC");
                break;
            case RaceType.TimeTrial:
                typeDesc = Shared.Menus.LocalizationManager.Get("TIME_TRIAL_DESC");
                break;
            case RaceType.DestructionDerby:
                typeDesc = Shared.Menus.LocalizationManager.Get("DESTRUCTION_DERBY_DESC");
                break;
            case RaceType.Destruction:
                typeDesc = Shared.Menus.LocalizationManager.Get("DESTRUCTION_DESC");
                break;
            case RaceType.DeathRace:
                typeDesc = Shared.Menus.LocalizationManager.Get("DEATH_RACE_DESC");
                break;
            default:
                typeDesc = "";
                break;
        }

        return typeDesc;
    }

    /// <summary>
    /// AllCategories is tested by exact equality first, so only that exact value gets the single
    /// "all" label; every other value is tested flag by flag.
    /// </summary>
    public static string GetLocalizedVehicleClassName(VehicleClass vehClass)
    {
        string className = "";
        if (vehClass == VehicleClass.AllCategories)
        {
            className = Shared.Menus.LocalizationManager.Get("ALL_CATEGORIES");
        }
        else
        {
            // Flags are appended in this fixed order and joined by ", ", whatever their bit
            // values. For example, MuscleCars | Supercars gives the muscle cars text, then ", ",
            // then the supercars text. A value with none of the five flags returns the empty
            // starting string.
            if ((vehClass & VehicleClass.MuscleCars) != VehicleClass.None)
            {
                if (string.IsNullOrEmpty(className))
                    className = Shared.Menus.LocalizationManager.Get("MUSCLE_CARS");
                else
                    className += ", " + Shared.Menus.LocalizationManager.Get("MUSCLE_CARS");
            }
            if ((vehClass & VehicleClass.WhackyCars) != VehicleClass.None)
            {
                if (string.IsNullOrEmpty(className))
                    className = Shared.Menus.LocalizationManager.Get("WHACKY_CARS");
                else
                    className += ", " + Shared.Menus.LocalizationManager.Get("WHACKY_CARS");
            }
            if ((vehClass & VehicleClass.GranTurismo) != VehicleClass.None)
            {
                if (string.IsNullOrEmpty(className))
                    className = Shared.Menus.LocalizationManager.Get("GRAN_TURISMO");
                else
                    className += ", " + Shared.Menus.LocalizationManager.Get("GRAN_TURISMO");
            }
            if ((vehClass & VehicleClass.Supercars) != VehicleClass.None)
            {
                if (string.IsNullOrEmpty(className))
                    className = Shared.Menus.LocalizationManager.Get("SUPERCARS");
                else
                    className += ", " + Shared.Menus.LocalizationManager.Get("SUPERCARS");
            }
            if ((vehClass & VehicleClass.SingleSeaters) != VehicleClass.None)
            {
                if (string.IsNullOrEmpty(className))
                    className = Shared.Menus.LocalizationManager.Get("SINGLE_SEATERS");
                else
                    className += ", " + Shared.Menus.LocalizationManager.Get("SINGLE_SEATERS");
            }
        }

        return className;
    }

    // only supports a single class now, no combinations!!!!!
    public static string GetVehicleClassLocName(VehicleClass vehClass)
    {
        string locVehClass = "";
        // Unlike GetLocalizedVehicleClassName, the checks form an if/else chain with WhackyCars
        // ahead of MuscleCars, so a combined value returns only the first matching flag's label:
        // WhackyCars | Supercars gives the whacky cars text.
        if (vehClass == VehicleClass.AllCategories)
        {
            locVehClass = "ALL_CATEGORIES";
        }
        else if ((vehClass & VehicleClass.WhackyCars) != 0)
        {
            locVehClass = "WHACKY_CARS";
        }
        else if ((vehClass & VehicleClass.MuscleCars) != 0)
        {
            locVehClass = "MUSCLE_CARS";
        }
        else if ((vehClass & VehicleClass.GranTurismo) != 0)
        {
            locVehClass = "GRAN_TURISMO";
        }
        else if ((vehClass & VehicleClass.Supercars) != 0)
        {
            locVehClass = "SUPERCARS";
        }
        else if ((vehClass & VehicleClass.SingleSeaters) != 0)
        {
            locVehClass = "SINGLE_SEATERS";
        }

        return Shared.Menus.LocalizationManager.Get(locVehClass);
    }

    public static string GetUpgradeLocString(UpgradeType upgrade)
    {
        // The key is the enum member name in upper case, so UpgradeType.Engine looks up "ENGINE".
        return Shared.Menus.LocalizationManager.Get(upgrade.ToString().ToUpper());
    }

    public static string GetUpgradeDescLocString(UpgradeType upgrade)
    {
        // Appends "_DESC" to the same derived key, so UpgradeType.Drift looks up "DRIFT_DESC".
        return Shared.Menus.LocalizationManager.Get(upgrade.ToString().ToUpper() + "_DESC");
    }

    public static string GetUpgradeLevelLocString(UpgradeType upgrade, int level)
    {
        string upgradeName = GetUpgradeLocString(upgrade);

        string loc = Shared.Menus.LocalizationManager.Get("LEVEL_FOR_UPGRADRE");
        // The level is shown one-based: a stored level of 0 prints as 1, and a level of 2 prints
        // as the upgrade name, the level word, then 3.
        return string.Format("{0} {1} {2}", upgradeName, loc, level + 1);
    }
}

/// <summary>
/// Holds the settings chosen for one event. eventType and numLaps start at their enums' default
/// values, while AllCategories and Medium are the explicit defaults for valid cars and difficulty.
/// </summary>
public class EventSetupInfo
{
    public RaceType eventType;
    public NumLapsType numLaps;
    public VehicleClass validCars = VehicleClass.AllCategories;
    public DifficultyType difficulty = DifficultyType.Medium;
}
