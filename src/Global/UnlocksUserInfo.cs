/*
 * Holds one player's unlock state for every career cup, every vehicle and each vehicle's
 * paintjobs, in arrays that Init sizes from CareerDefinition.Instance and VehicleManager.Instance.
 * CheckUnlocks tests each still-locked entry against its UnlockCriteria using the current user's
 * career info and moves it to Unlocked or RecentlyUnlocked. The Mark...AsViewed methods later turn
 * RecentlyUnlocked into Unlocked, and the IsAny... queries report whether anything still waits to
 * be seen. CheckUnlocks and Serialize run Init themselves when needed, but the plain getters index
 * the arrays directly, so Init or Deserialize must come first. VehicleUpgradesInfo separately
 * stores per-vehicle upgrade levels and can spend a budget on random affordable upgrades.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Shared.Serialization;
using STC2;
using UnityEngine;

public class UnlocksUserInfo : ISerializable
{
    /// <summary>
    /// Unlock state of one vehicle and of each of its paintjobs, tied to the vehicle by id.
    /// </summary>
    public class VehicleUnlockInfo : ISerializable
    {
        public string VehicleId => vehicleId;
        string vehicleId = "";

        public UnlockState vehicle;
        public UnlockState[] paintjobs;

        /// <summary>
        /// Paintjob slots match the vehicle's paintjob count and start Locked. The vehicle field is
        /// not set here and keeps the enum's default value until CheckUnlocks or Deserialize writes
        /// it.
        /// </summary>
        public VehicleUnlockInfo(VehicleInfo vehInfo)
        {
            vehicleId = vehInfo.id;
            paintjobs = new UnlockState[vehInfo.paintjobs.Length];
            for (int iPaintjob = 0; iPaintjob < paintjobs.Length; iPaintjob++)
            {
                paintjobs[iPaintjob] = UnlockState.Locked;
            }
        }

        /// <summary>
        /// Counts every paintjob that is not Locked, so RecentlyUnlocked also counts as unlocked:
        /// states [Locked, Unlocked, RecentlyUnlocked] give a total of 3 and 2 unlocked.
        /// </summary>
        public void GetPaintjobsUnlockInfo(out int totalPaintjobs, out int unlockedPaintjobs)
        {
            totalPaintjobs = paintjobs.Length;
            unlockedPaintjobs = 0;

            for (int paintjob = 0; paintjob < totalPaintjobs; paintjob++)
            {
                if (paintjobs[paintjob] != UnlockState.Locked)
                {
                    unlockedPaintjobs++;
                }
            }
        }

        #region ISerializable
        /// <summary>
        /// Stores the states as ints under "vehicle" and "paintjobs[0]", "paintjobs[1]" and so on,
        /// inside an object named by attribName.
        /// </summary>
        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            int attribValue = (int)vehicle;
            serializer.Serialize("vehicle", attribValue);

            for (int i = 0; i < paintjobs.Length; ++i)
            {
                string subAttribName = "paintjobs[" + i + "]";
                attribValue = (int)paintjobs[i];
                serializer.Serialize(subAttribName, attribValue);
            }

            serializer.EndObject(attribName);
        }

        /// <summary>
        /// Reads back the same keys; the current value is passed by ref and cast back to
        /// UnlockState afterwards. Only indices below the present paintjobs length are read, so the
        /// count comes from the VehicleInfo used at construction, not from the saved data.
        /// </summary>
        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            if (paintjobs == null) return false;

            // Any failed read makes the result false, but the later keys are still read.
            bool allOk = true;

            int attribValue = (int)vehicle;
            allOk &= deserializer.Deserialize("vehicle", ref attribValue);
            vehicle = (UnlockState)attribValue;

            for (int i = 0; i < paintjobs.Length; ++i)
            {
                string subAttribName = "paintjobs[" + i + "]";
                attribValue = (int)paintjobs[i];
                allOk &= deserializer.Deserialize(subAttribName, ref attribValue);
                paintjobs[i] = (UnlockState)attribValue;
            }
            return allOk;
        }
        #endregion
    }

    /// <summary>
    /// Set only by Init; it guards the lazy initialisation in CheckUnlocks and Serialize.
    /// </summary>
    bool initialized;
    public bool Initialized => initialized;

    /// <summary>
    /// Parallel to careerDef.cups: entry i is the state of cup i.
    /// </summary>
    UnlockState[] cupUnlocks;
    /// <summary>
    /// One entry per vehicle in VehicleManager.Instance.vehicles, found by id through
    /// GetVehicleUnlockInfo.
    /// </summary>
    VehicleUnlockInfo[] vehicleUnlocks;

    public UnlocksUserInfo() { }

    #region Control/Init
    /// <summary>
    /// Builds fresh arrays on each call, so any earlier states are discarded. Cup entries take the
    /// enum's default value and paintjobs start Locked.
    /// </summary>
    public void Init()
    {
        CareerDefinition careerDef = CareerDefinition.Instance;
        int numCups = careerDef.cups.Length;

        cupUnlocks = new UnlockState[numCups];

        VehicleManager vehMgr = VehicleManager.Instance;

        vehicleUnlocks = new VehicleUnlockInfo[vehMgr.vehicles.Length];
        for (int iVeh = 0; iVeh < vehMgr.vehicles.Length; iVeh++)
        {
            vehicleUnlocks[iVeh] = new VehicleUnlockInfo(vehMgr.vehicles[iVeh]);
        }

        initialized = true;
    }

    public void ResetProgress()
    {
        // After the wipe, criteria that are already met are applied with forceNoRecentlyUnlocked.
        // Those entries become Unlocked directly and raise no recently-unlocked notifications.
        Init();
        CheckUnlocks(forceNoRecentlyUnlocked: true);
    }
    #endregion

    #region Unlocks
    public void CheckUnlocks(bool forceNoRecentlyUnlocked)
    {
        CheckUnlocks(out _, out _, out _, forceNoRecentlyUnlocked);
    }

    /// <summary>
    /// Only entries still Locked are tested, so nothing is relocked here and an entry already
    /// RecentlyUnlocked keeps that state. Each out flag is true when at least one entry of that
    /// kind changed during this call.
    /// </summary>
    public void CheckUnlocks(out bool newCupUnlocks, out bool newVehicleUnlocks, out bool newPaintjobUnlocks, bool forceNoRecentlyUnlocked)
    {
        if (!initialized)
        {
            Init();
        }

        newCupUnlocks = false;
        newVehicleUnlocks = false;
        newPaintjobUnlocks = false;

        // Every criterion is judged against the career info of the current user held by
        // GameSetupInfo.
        CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;

        UnlockCriteria criteria;
        //check cups
        CareerDefinition careerDef = CareerDefinition.Instance;
        for (int i = 0; i < careerDef.cups.Length; i++)
        {
            criteria = careerDef.cups[i].unlockCriteria;
            if (cupUnlocks[i] == UnlockState.Locked && criteria.IsCriteriaMet(careerInfo))
            {
                cupUnlocks[i] = UnlockElem(criteria, forceNoRecentlyUnlocked);
                newCupUnlocks = true;
            }
        }

        //check vehicles
        VehicleManager vehMgr = VehicleManager.Instance;
        for (int iVeh = 0; iVeh < vehMgr.vehicles.Length; iVeh++)
        {
            VehicleInfo vehInfo = vehMgr.vehicles[iVeh];
            // The vehicle's record is found by id, not by position. Its paintjob array was sized
            // from this same VehicleInfo in Init, so iPaintjob indexes both arrays in step.
            VehicleUnlockInfo vehUnlockInfo = GetVehicleUnlockInfo(vehInfo.id);

            if (vehUnlockInfo.vehicle == UnlockState.Locked && vehInfo.unlockCriteria.IsCriteriaMet(careerInfo))
            {
                vehUnlockInfo.vehicle = UnlockElem(vehInfo.unlockCriteria, forceNoRecentlyUnlocked);
                newVehicleUnlocks = true;
            }

            for (int iPaintjob = 0; iPaintjob < vehInfo.paintjobs.Length; iPaintjob++)
            {
                criteria = vehInfo.paintjobs[iPaintjob].unlockCriteria;
                if (vehUnlockInfo.paintjobs[iPaintjob] == UnlockState.Locked && criteria.IsCriteriaMet(careerInfo))
                {
                    vehUnlockInfo.paintjobs[iPaintjob] = UnlockElem(criteria, forceNoRecentlyUnlocked);
                    newPaintjobUnlocks = true;
                }
            }
        }
    }

    /// <summary>
    /// Elements whose criteria type is Always, or any element when forceNoRecentlyUnlocked is set,
    /// go straight to Unlocked. All others become RecentlyUnlocked so they can be flagged until a
    /// Mark...AsViewed call.
    /// </summary>
    UnlockState UnlockElem(UnlockCriteria criteria, bool forceNoRecentlyUnlocked)
    {
        UnlockState unlock;
        //check if this is initial state/always unlocked element
        if (criteria.type == UnlockCriteriaType.Always || forceNoRecentlyUnlocked)
            unlock = UnlockState.Unlocked;
        else
            unlock = UnlockState.RecentlyUnlocked;
        return unlock;
    }
    #endregion

    #region Cups
    /// <summary>
    /// Returns the full state rather than a bool. cupIndex must be within the cups array, and Init
    /// must have run.
    /// </summary>
    public UnlockState IsCupUnlocked(int cupIndex)
    {
        return cupUnlocks[cupIndex];
    }

    public void MarkUnlockedCupAsViewed(int cupIndex)
    {
        // Only RecentlyUnlocked changes; a Locked cup stays locked.
        if (cupUnlocks[cupIndex] == UnlockState.RecentlyUnlocked)
        {
            cupUnlocks[cupIndex] = UnlockState.Unlocked;
        }
    }
    #endregion

    #region Vehicles/Paintjobs
    /// <summary>
    /// The id must belong to a known vehicle, because the record found here is used without a null
    /// check.
    /// </summary>
    public UnlockState IsVehicleUnlocked(string id)
    {
        VehicleUnlockInfo unlockInfo = GetVehicleUnlockInfo(id);

        return unlockInfo.vehicle;
    }

    public void MarkUnlockedVehicleAsViewed(string id)
    {
        VehicleUnlockInfo unlockInfo = GetVehicleUnlockInfo(id);

        if (unlockInfo.vehicle == UnlockState.RecentlyUnlocked)
        {
            unlockInfo.vehicle = UnlockState.Unlocked;
        }
    }

    /// <summary>
    /// Finds the first paintjob with a matching name on the VehicleInfo; the loop stops once
    /// paintjobIndex is set. If no name matches, the index stays -1 and the int overload returns
    /// Locked.
    /// </summary>
    public UnlockState IsPaintjobUnlocked(string vehId, string paintjobName)
    {
        VehicleInfo vehInfo = VehicleManager.Instance.GetVehicleInfo(vehId);

        int paintjobIndex = -1;
        for (int i = 0; paintjobIndex < 0 && i < vehInfo.paintjobs.Length; i++)
        {
            if (vehInfo.paintjobs[i].name == paintjobName)
            {
                paintjobIndex = i;
            }
        }

        return IsPaintjobUnlocked(vehId, paintjobIndex);
    }

    public UnlockState IsPaintjobUnlocked(string vehId, int paintjobIndex)
    {
        VehicleUnlockInfo unlockInfo = GetVehicleUnlockInfo(vehId);

        UnlockState unlocked = UnlockState.Locked;
        // Unknown vehicle ids and indices outside the array both give Locked instead of throwing.
        if (unlockInfo != null && paintjobIndex >= 0 && paintjobIndex < unlockInfo.paintjobs.Length)
        {
            unlocked = unlockInfo.paintjobs[paintjobIndex];
        }
        return unlocked;
    }

    public void MarkUnlockedPaintjobAsViewed(string id, int paintjobIndex)
    {
        VehicleUnlockInfo unlockInfo = GetVehicleUnlockInfo(id);

        // Uses the same guards as IsPaintjobUnlocked, and only a RecentlyUnlocked paintjob is
        // changed.
        if (unlockInfo != null && paintjobIndex >= 0 && paintjobIndex < unlockInfo.paintjobs.Length && unlockInfo.paintjobs[paintjobIndex] == UnlockState.RecentlyUnlocked)
        {
            unlockInfo.paintjobs[paintjobIndex] = UnlockState.Unlocked;
        }
    }

    /// <summary>
    /// Clears the list first, then fills it in the vehicle's paintjob order with every paintjob
    /// that is not Locked. If either record is missing or the two paintjob counts differ, the list
    /// is left empty.
    /// </summary>
    public void FillUnlockedPainjobs(string vehId, List<PaintjobInfo> unlockedPaintjobs)
    {
        unlockedPaintjobs.Clear();
        VehicleUnlockInfo unlockInfo = GetVehicleUnlockInfo(vehId);
        VehicleInfo vehicle = VehicleManager.Instance.GetVehicleInfo(vehId);

        if (unlockInfo != null && vehicle != null && vehicle.paintjobs.Length == unlockInfo.paintjobs.Length)
        {
            for (int i = 0; i < vehicle.paintjobs.Length; i++)
            {
                if (unlockInfo.paintjobs[i] != UnlockState.Locked)
                {
                    PaintjobInfo paintjob = vehicle.paintjobs[i];
                    unlockedPaintjobs.Add(paintjob);
                }
            }
        }
    }

    public VehicleUnlockInfo GetVehicleUnlockInfo(string id)
    {
        // Array.Find returns the first record with this id, or null when none matches.
        return Array.Find(vehicleUnlocks, (vInfo) => vInfo.VehicleId == id);
    }
    #endregion

    #region notifications
    public bool IsAnyCupRecentlyUnlocked()
    {
        bool unlocked = false;

        // The !unlocked test in the loop condition stops the scan at the first RecentlyUnlocked
        // cup.
        for (int i = 0; !unlocked && i < cupUnlocks.Length; i++)
        {
            unlocked = cupUnlocks[i] == UnlockState.RecentlyUnlocked;
        }

        return unlocked;
    }

    public bool IsAnyCarRecentlyUnlocked()
    {
        bool unlocked = false;
        for (int iVeh = 0; !unlocked && iVeh < vehicleUnlocks.Length; iVeh++)
        {
            unlocked = vehicleUnlocks[iVeh].vehicle == UnlockState.RecentlyUnlocked;
        }

        return unlocked;
    }

    public bool IsAnyPaintjobRecentlyUnlocked()
    {
        bool unlocked = false;
        // Scans all vehicles, owned or not; both loops stop at the first RecentlyUnlocked
        // paintjob.
        for (int iVeh = 0; !unlocked && iVeh < vehicleUnlocks.Length; iVeh++)
        {
            VehicleUnlockInfo vehUnlockInfo = vehicleUnlocks[iVeh];

            for (int iPaintjob = 0; !unlocked && iPaintjob < vehUnlockInfo.paintjobs.Length; iPaintjob++)
            {
                unlocked = vehUnlockInfo.paintjobs[iPaintjob] == UnlockState.RecentlyUnlocked;
            }
        }

        return unlocked;
    }

    /// <summary>
    /// Returns true if there is any paintjob recently unlocked among the ones in the garage cars
    /// </summary>
    public bool IsAnyPaintjobInGarageRecentlyUnlocked(GarageUserInfo garageInfo)
    {
        bool unlocked = false;
        for (int iVeh = 0; !unlocked && iVeh < vehicleUnlocks.Length; iVeh++)
        {
            VehicleUnlockInfo vehUnlockInfo = vehicleUnlocks[iVeh];
            // Vehicles for which garageInfo.IsVehicleOwned is false are skipped entirely.
            if (garageInfo.IsVehicleOwned(vehUnlockInfo.VehicleId))
            {
                for (int iPaintjob = 0; !unlocked && iPaintjob < vehUnlockInfo.paintjobs.Length; iPaintjob++)
                {
                    unlocked = vehUnlockInfo.paintjobs[iPaintjob] == UnlockState.RecentlyUnlocked;
                }
            }
        }

        return unlocked;
    }

    /// <summary>
    /// Returns true if there is any paintjob recently unlocked for this vehicle (doesn't matter if we own it or not)
    /// </summary>
    public bool IsAnyPaintjobRecentlyUnlockedForCar(string vehId)
    {
        bool unlocked = false;

        VehicleUnlockInfo vehUnlockInfo = GetVehicleUnlockInfo(vehId);
        if (vehUnlockInfo != null)
        {
            for (int iPaintjob = 0; !unlocked && iPaintjob < vehUnlockInfo.paintjobs.Length; iPaintjob++)
            {
                unlocked = vehUnlockInfo.paintjobs[iPaintjob] == UnlockState.RecentlyUnlocked;
            }
        }
        return unlocked;
    }
    #endregion

    #region ISerializable
    /// <summary>
    /// Cup states are written by index as "cupUnlocks[i]", but vehicle records are written by id as
    /// "vehicleUnlocks[&lt;id&gt;]". Vehicles can therefore change order between saves, while cups
    /// rely on keeping their positions. Init runs first when needed so that the arrays exist.
    /// </summary>
    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        if (!initialized)
            Init();

        serializer.StartObject(attribName);

        for (int iUnlock = 0; iUnlock < cupUnlocks.Length; ++iUnlock)
        {
            string subAttribName = string.Format("cupUnlocks[{0}]", iUnlock);
            int attribValue = (int)cupUnlocks[iUnlock];
            serializer.Serialize(subAttribName, attribValue);
        }

        for (int i = 0; i < vehicleUnlocks.Length; ++i)
        {
            VehicleUnlockInfo vehicleInfo = vehicleUnlocks[i];
            string subAttribName = string.Format("vehicleUnlocks[{0}]", vehicleInfo.VehicleId);
            serializer.Serialize(subAttribName, vehicleInfo);
        }

        serializer.EndObject(attribName);
    }

    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool allOk = true;

        // Init always runs first and rebuilds the arrays from the current cup and vehicle
        // definitions; the saved values are then read into them by the same keys. Only keys for
        // cups and vehicles defined now are read, so saved entries for anything no longer defined
        // are ignored.
        Init();

        for (int iUnlock = 0; iUnlock < cupUnlocks.Length; ++iUnlock)
        {
            string subAttribName = string.Format("cupUnlocks[{0}]", iUnlock);
            int attribValue = (int)cupUnlocks[iUnlock];
            allOk &= deserializer.Deserialize(subAttribName, ref attribValue);
            cupUnlocks[iUnlock] = (UnlockState)attribValue;
        }

        for (int i = 0; i < vehicleUnlocks.Length; ++i)
        {
            VehicleUnlockInfo vehicleInfo = vehicleUnlocks[i];
            string subAttribName = string.Format("vehicleUnlocks[{0}]", vehicleInfo.VehicleId);
            allOk &= deserializer.Deserialize(subAttribName, vehicleInfo);
        }

        return allOk;
    }
    #endregion
}

/// <summary>
/// Upgrade levels bought for one vehicle, with one counter per upgrade type, each starting at 0.
/// </summary>
public class VehicleUpgradesInfo : ISerializable
{
    public int engineUpgradeLevel;
    public int tyresUpgradeLevel;
    public int boostUpgradeLevel;
    public int gearboxUpgradeLevel;
    public int weightUpgradeLevel;
    public int driftUpgradeLevel;

    public VehicleUpgradesInfo() { }

    /// <summary>
    /// Upgrade types without a case here return 0.
    /// </summary>
    public int GetUpgradeLevel(UpgradeType upgrade)
    {
        int value = 0;

        switch (upgrade)
        {
            case UpgradeType.Engine:
                value = engineUpgradeLevel;
                break;
            case UpgradeType.Tyres:
                value = tyresUpgradeLevel;
                break;
            case UpgradeType.Boost:
                value = boostUpgradeLevel;
                break;
            case UpgradeType.Gearbox:
                value = gearboxUpgradeLevel;
                break;
            case UpgradeType.Weight:
                value = weightUpgradeLevel;
                break;
            case UpgradeType.Drift:
                value = driftUpgradeLevel;
                break;
        }

        return value;
    }

    /// <summary>
    /// There is no upper bound here; the limit comes from the numUpgradeLevels check in
    /// GenerateListOfBuyableUpgrades.
    /// </summary>
    public void IncUpgradeLevel(UpgradeType upgrade)
    {
        switch (upgrade)
        {
            case UpgradeType.Engine:
                engineUpgradeLevel++;
                break;
            case UpgradeType.Tyres:
                tyresUpgradeLevel++;
                break;
            case UpgradeType.Boost:
                boostUpgradeLevel++;
                break;
            case UpgradeType.Gearbox:
                gearboxUpgradeLevel++;
                break;
            case UpgradeType.Weight:
                weightUpgradeLevel++;
                break;
            case UpgradeType.Drift:
                driftUpgradeLevel++;
                break;
        }
    }
    /// <summary>
    /// Assumes all upgrades to this vehicle are unlocked
    /// </summary>
    public void AutoFillUpgradesWithMoney(VehicleInfo vehicle, int money)
    {
        // Spends the budget by buying one randomly chosen affordable upgrade at a time until none
        // is affordable. For example, with 1000 and next prices of tyres 300 and engine 600,
        // picking engine leaves 400. If the next engine level costs more than 400, only tyres
        // remains and is bought, leaving 100. Only the levels change; the leftover money is not
        // returned.
        List<KeyValuePair<UpgradeType, int>> listUpgrades = new List<KeyValuePair<UpgradeType, int>>(6);
        GenerateListOfBuyableUpgrades(vehicle, listUpgrades, money);

        var rnd = new Shared.MultiThread.MultithreadRandom();

        while (listUpgrades.Count > 0)
        {
            // randomly choose from remaining list items
            int index = Mathf.Abs(rnd.NextInt) % listUpgrades.Count;

            // do something with chosen item
            IncUpgradeLevel(listUpgrades[index].Key);
            // Each pass raises one level, and a level is offered only while it is below
            // numUpgradeLevels, so the loop ends.
            money -= listUpgrades[index].Value;

            // regenerate list of possible upgrades
            GenerateListOfBuyableUpgrades(vehicle, listUpgrades, money);
        }
    }

    /// <summary>
    /// Rebuilds the list with each upgrade type that still has a level left and whose price, from
    /// GetPrice at the current level, is within money, paired with that price.
    /// </summary>
    void GenerateListOfBuyableUpgrades(VehicleInfo vehicle, List<KeyValuePair<UpgradeType, int>> listUpgrades, int money)
    {
        listUpgrades.Clear();

        int upgradePrice;

        if (vehicle.engineUpgrades.numUpgradeLevels > engineUpgradeLevel)
        {
            upgradePrice = vehicle.engineUpgrades.GetPrice(engineUpgradeLevel);
            if (upgradePrice <= money)
            {
                listUpgrades.Add(new KeyValuePair<UpgradeType, int>(UpgradeType.Engine, upgradePrice));
            }
        }

        if (vehicle.tyresUpgrades.numUpgradeLevels > tyresUpgradeLevel)
        {
            upgradePrice = vehicle.tyresUpgrades.GetPrice(tyresUpgradeLevel);
            if (upgradePrice <= money)
            {
                listUpgrades.Add(new KeyValuePair<UpgradeType, int>(UpgradeType.Tyres, upgradePrice));
            }
        }

        if (vehicle.boostUpgrades.numUpgradeLevels > boostUpgradeLevel)
        {
            upgradePrice = vehicle.boostUpgrades.GetPrice(boostUpgradeLevel);
            if (upgradePrice <= money)
            {
                listUpgrades.Add(new KeyValuePair<UpgradeType, int>(UpgradeType.Boost, upgradePrice));
            }
        }

        if (vehicle.gearboxUpgrades.numUpgradeLevels > gearboxUpgradeLevel)
        {
            upgradePrice = vehicle.gearboxUpgrades.GetPrice(gearboxUpgradeLevel);
            if (upgradePrice <= money)
            {
                listUpgrades.Add(new KeyValuePair<UpgradeType, int>(UpgradeType.Gearbox, upgradePrice));
            }
        }

        if (vehicle.weightUpgrades.numUpgradeLevels > weightUpgradeLevel)
        {
            upgradePrice = vehicle.weightUpgrades.GetPrice(weightUpgradeLevel);
            if (upgradePrice <= money)
            {
                listUpgrades.Add(new KeyValuePair<UpgradeType, int>(UpgradeType.Weight, upgradePrice));
            }
        }

        if (vehicle.driftUpgrades.numUpgradeLevels > driftUpgradeLevel)
        {
            upgradePrice = vehicle.driftUpgrades.GetPrice(driftUpgradeLevel);
            if (upgradePrice <= money)
            {
                listUpgrades.Add(new KeyValuePair<UpgradeType, int>(UpgradeType.Drift, upgradePrice));
            }
        }

        //order by cost Ascending
        listUpgrades.Sort(SortPairUpgradePrice);
    }

    /// <summary>
    /// Comparison for List.Sort: it is negative when a is cheaper, so the list ends up cheapest
    /// first. The uniform random pick in AutoFillUpgradesWithMoney does not depend on this order.
    /// </summary>
    static int SortPairUpgradePrice(KeyValuePair<UpgradeType, int> a, KeyValuePair<UpgradeType, int> b)
    {
        return a.Value - b.Value;
    }

    #region ISerializable
    /// <summary>
    /// Writes the six levels as named ints inside one object.
    /// </summary>
    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);

        serializer.Serialize("engineUpgradeLevel", engineUpgradeLevel);
        serializer.Serialize("tyresUpgradeLevel", tyresUpgradeLevel);
        serializer.Serialize("boostUpgradeLevel", boostUpgradeLevel);
        serializer.Serialize("gearboxUpgradeLevel", gearboxUpgradeLevel);
        serializer.Serialize("weightUpgradeLevel", weightUpgradeLevel);
        serializer.Serialize("driftUpgradeLevel", driftUpgradeLevel);

        serializer.EndObject(attribName);
    }

    /// <summary>
    /// Reads straight into the fields by ref. Any failed read makes the result false, while the
    /// remaining keys are still read.
    /// </summary>
    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool allOk = true;

        allOk &= deserializer.Deserialize("engineUpgradeLevel", ref engineUpgradeLevel);
        allOk &= deserializer.Deserialize("tyresUpgradeLevel", ref tyresUpgradeLevel);
        allOk &= deserializer.Deserialize("boostUpgradeLevel", ref boostUpgradeLevel);
        allOk &= deserializer.Deserialize("gearboxUpgradeLevel", ref gearboxUpgradeLevel);
        allOk &= deserializer.Deserialize("weightUpgradeLevel", ref weightUpgradeLevel);
        allOk &= deserializer.Deserialize("driftUpgradeLevel", ref driftUpgradeLevel);

        return allOk;
    }
    #endregion
}
