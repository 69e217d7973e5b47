/*
 * Describes vehicles and how upgrades change them. VehicleStats and VehicleUpgradeModifiers are
 * value bundles with add and scale operators. VehicleUpgradeConfig holds one upgrade track's level
 * count, price curve, stat change and modifiers, and can write and read itself as a 21-column CSV
 * row. VehicleInfo owns six such configs and combines them by the player's level in each,
 * weighting each config by how many of its levels remain. VehicleInfo also looks up paintjobs by
 * name.
 */
using UnityEngine;
using Shared.Menus;
using Shared;
using Shared.Serialization;
using System.Text;
using System.Collections.Generic;
using System.IO;

[System.Serializable]
public class PaintjobInfo
{
    // The material asset
    public Material material;

    // The name to locate it into the localization file.
    public string name = "Default";

    public UnlockCriteria unlockCriteria = new UnlockCriteria();
}

[System.Serializable]
public class VehicleStats
{
    /// <summary>
    /// Whole-number stats; operator* rounds each value after scaling so they stay integers.
    /// </summary>
    public int topSpeed;
    public int acceleration;
    public int handling;
    public int strength;
    public int boost;

    /// <summary>
    /// Copies into an existing object instead of sharing the reference, so callers can snapshot
    /// values and restore them later.
    /// </summary>
    public void CopyTo(VehicleStats other)
    {
        other.topSpeed      = topSpeed;
        other.acceleration  = acceleration;
        other.handling      = handling;
        other.strength      = strength;
        other.boost         = boost;
    }

    public static VehicleStats operator+ (VehicleStats a, VehicleStats b)
    {
        return new VehicleStats()
        {
            topSpeed     = a.topSpeed + b.topSpeed,
            acceleration = a.acceleration + b.acceleration,
            handling     = a.handling + b.handling,
            strength     = a.strength + b.strength,
            boost        = a.boost + b.boost
        };
    }
    
    /// <summary>
    /// Each stat is scaled and then rounded to a whole number; for example, 1/3 times a top speed
    /// of 6 gives 2.
    /// </summary>
    public static VehicleStats operator* (float s, VehicleStats a)
    {
        return new VehicleStats()
        {
            topSpeed     = Mathf.RoundToInt(a.topSpeed * s),
            acceleration = Mathf.RoundToInt(a.acceleration * s),
            handling     = Mathf.RoundToInt(a.handling * s),
            strength     = Mathf.RoundToInt(a.strength * s),
            boost        = Mathf.RoundToInt(a.boost * s)
        };
    }
}

[System.Serializable]
public class VehicleUpgradeModifiers
{
    /// <summary>
    /// Additive fields default to 0 and the multiplicative factors (both tyre efficiencies and
    /// boostForceFactor) default to 1, so applying a new instance changes nothing.
    /// </summary>
    public float    enginePower = 0.0f;
    public float    engineExtraRevs = 0.0f;
    public float    tyreForwardEfficiency = 1.0f;
    public float    tyreSidewaysEfficiency = 1.0f;
    public float    extraDriftSecsForBoost = 0.0f;
    public float    boostForceFactor   = 1.0f;                      // factor to be applied to the force provided by the boost
    public float    gearboxEfficiency = 0.0f;
    public float    gearboxExtraChangeTime = 0.0f;
    public float    extraWeight = 0.0f;
    public float    extraTimeDriftingForFullDriftingAngVel = 0.0f;
    public float    extraToughness = 0.0f;

    public VehicleUpgradeModifiers()
    { }

    /// <summary>
    /// Copy constructor; both operators use it so their operands are never altered.
    /// </summary>
    public VehicleUpgradeModifiers(VehicleUpgradeModifiers other)
    {
        CopyFrom(other);
    }

    public void CopyFrom(VehicleUpgradeModifiers other)
    {
        enginePower = other.enginePower;
        engineExtraRevs = other.engineExtraRevs;
        tyreForwardEfficiency = other.tyreForwardEfficiency;
        tyreSidewaysEfficiency = other.tyreSidewaysEfficiency;
        extraDriftSecsForBoost = other.extraDriftSecsForBoost;
        boostForceFactor = other.boostForceFactor;
        gearboxEfficiency = other.gearboxEfficiency;
        gearboxExtraChangeTime = other.gearboxExtraChangeTime;
        extraWeight = other.extraWeight;
        extraTimeDriftingForFullDriftingAngVel = other.extraTimeDriftingForFullDriftingAngVel;
        extraToughness = other.extraToughness;
    }

    /// <summary>
    /// Additive fields are summed and the three factors are multiplied, so tyre efficiencies of 1.1
    /// and 1.2 combine to 1.32.
    /// </summary>
    public void ApplyModifiers(VehicleUpgradeModifiers other)
    {
        enginePower += other.enginePower;
        engineExtraRevs += other.engineExtraRevs;
        tyreForwardEfficiency *= other.tyreForwardEfficiency;
        tyreSidewaysEfficiency *= other.tyreSidewaysEfficiency;
        extraDriftSecsForBoost += other.extraDriftSecsForBoost;
        boostForceFactor *= other.boostForceFactor;
        gearboxEfficiency += other.gearboxEfficiency;
        gearboxExtraChangeTime += other.gearboxExtraChangeTime;
        extraWeight += other.extraWeight;
        extraTimeDriftingForFullDriftingAngVel += other.extraTimeDriftingForFullDriftingAngVel;
        extraToughness += other.extraToughness;
    }

    public void Scale(float t)
    {
        // t is clamped to 0..1. Additive fields are scaled towards 0, and factors are blended
        // towards 1, their neutral value. For example, boostForceFactor 1.2 at t = 0.5 becomes
        // 1.1.
        t = Mathf.Clamp01(t);

        enginePower                    = t * enginePower;
        engineExtraRevs                = t * engineExtraRevs;
        tyreForwardEfficiency          = Mathf.Lerp(1.0f, tyreForwardEfficiency, t);
        tyreSidewaysEfficiency         = Mathf.Lerp(1.0f, tyreSidewaysEfficiency, t);
        extraDriftSecsForBoost         = t * extraDriftSecsForBoost;
        boostForceFactor               = Mathf.Lerp(1.0f, boostForceFactor, t);
        gearboxEfficiency              = t * gearboxEfficiency;
        gearboxExtraChangeTime         = t * gearboxExtraChangeTime;
        extraWeight                    = t * extraWeight;
        extraTimeDriftingForFullDriftingAngVel = t * extraTimeDriftingForFullDriftingAngVel;
        extraToughness                 = t * extraToughness;
    }

    public static VehicleUpgradeModifiers operator*(float t, VehicleUpgradeModifiers m)
    {
        // Works on a copy so the operand is left unchanged; operator+ does the same.
        VehicleUpgradeModifiers r = new VehicleUpgradeModifiers(m);
        r.Scale(t);
        return r;
    }

    public static VehicleUpgradeModifiers operator+(VehicleUpgradeModifiers a, VehicleUpgradeModifiers b)
    {
        VehicleUpgradeModifiers r = new VehicleUpgradeModifiers(a);
        r.ApplyModifiers(b);
        return r;
    }
}

[System.Serializable]
public class VehicleUpgradeConfig
{
    public UpgradeType  type;
    /// <summary>
    /// Number of purchasable levels; it is also the divisor that turns a car's level into the
    /// weights VehicleInfo uses.
    /// </summary>
    public int          numUpgradeLevels = 3;
    public int          basePrice = 1000;
    public float        priceExpFactor = 1.5f;
    /// <summary>
    /// This stat change is added in full at level 0 and not at all at the last level, as traced in
    /// GetStatsWithUpgrades.
    /// </summary>
    public VehicleStats maxStatChange = new VehicleStats();
    public VehicleUpgradeModifiers modifiers = new VehicleUpgradeModifiers();

    /// <summary>
    /// Built lazily by GetPrice and cached afterwards.
    /// </summary>
    int[]   prices;

    public VehicleUpgradeConfig()
    { }

    public VehicleUpgradeConfig(UpgradeType type)
    {
        this.type = type;
    }

    /// <summary>
    /// Each level costs the previous one times priceExpFactor, rounded to hundreds; basePrice
    /// itself is not rounded. With basePrice 1000 and a factor of 1.5, the prices are 1000, then
    /// 1500, then 2250. That 2250 is 22.5 hundreds, which Mathf.RoundToInt takes to the even 22,
    /// giving 2200.
    /// </summary>
    public void GeneratePrices()
    {
        prices = new int[numUpgradeLevels];
        prices[0] = basePrice;
        for (int i = 1; i < numUpgradeLevels; i++)
        {
            int price = Mathf.RoundToInt(prices[i-1] * priceExpFactor);
            price = Mathf.RoundToInt(price / 100.0f);
            price = 100 * price;
            prices[i] = price;
        }
    }

    public int GetPrice(int level)
    {
        // Prices are built once and reused until GeneratePrices is called again. Later changes to
        // the level count, base price or factor, including those made by ReadCSVLine, don't show
        // here until then.
        if (prices == null)
        {
            GeneratePrices();
        }

        int result = 0;
        // Out-of-range levels, including the one past the last level, cost 0.
        if (level >= 0 && level < prices.Length)
        {
            result = prices[level];
        }

        return result;
    }

    public bool CanBuyMoreUpgrades(GarageCarInfo carInfo)
    {
        bool result = false;
        // Picks the car's current level for this config's type; any type not listed gives false.
        switch (type)
        {
            case UpgradeType.Engine: result = CanBuyMoreUpgrades(carInfo.EngineUpgradeLevel); break;
            case UpgradeType.Tyres:  result = CanBuyMoreUpgrades(carInfo.TyresUpgradeLevel); break;
            case UpgradeType.Boost:  result = CanBuyMoreUpgrades(carInfo.BoostUpgradeLevel); break;
            case UpgradeType.Gearbox:result = CanBuyMoreUpgrades(carInfo.GearboxUpgradeLevel); break;
            case UpgradeType.Weight: result = CanBuyMoreUpgrades(carInfo.WeightUpgradeLevel); break;
            case UpgradeType.Drift:  result = CanBuyMoreUpgrades(carInfo.DriftUpgradeLevel); break;
        }
        return result;
    }

    public bool CanBuyMoreUpgrades(int currLevel)
    {
        // A level equal to numUpgradeLevels or above means nothing more can be bought.
        return (currLevel < numUpgradeLevels);
    }

    public string GetNextUpgradeLocStr(GarageCarInfo carInfo)
    {
        string result = "";
        switch (type)
        {
            case UpgradeType.Engine: result = GetNextUpgradeLocStr(carInfo.EngineUpgradeLevel); break;
            case UpgradeType.Tyres: result = GetNextUpgradeLocStr(carInfo.TyresUpgradeLevel); break;
            case UpgradeType.Boost: result = GetNextUpgradeLocStr(carInfo.BoostUpgradeLevel); break;
            case UpgradeType.Gearbox: result = GetNextUpgradeLocStr(carInfo.GearboxUpgradeLevel); break;
            case UpgradeType.Weight: result = GetNextUpgradeLocStr(carInfo.WeightUpgradeLevel); break;
            case UpgradeType.Drift: result = GetNextUpgradeLocStr(carInfo.DriftUpgradeLevel); break;
        }
        return result;
    }

    public string GetNextUpgradeLocStr(int currLevel)
    {
        if (CanBuyMoreUpgrades(currLevel))
        {
            // Names the level that would be bought next, one above the current level.
            return GameEnums.GetUpgradeLevelLocString(type, currLevel + 1);
        }
        else
        {
            return LocalizationManager.Get("NO_MORE_UPGRADES_AVAILABLE");
        }
    }

    public static string GetCSVHeader()
    {
        // Columns match GetCSVLine and the indices ReadCSVLine reads. Every name ends in a comma,
        // like every field in the rows.
        StringBuilder sb = new StringBuilder();
        sb.Append("Vehicle,");
        sb.Append("Upgrade,");
        sb.Append("Max Level,");
        sb.Append("Base Price,");
        sb.Append("Price Exp Factor,");
        sb.Append("Max Top Speed Stat,");
        sb.Append("Max Acceleration Stat,");
        sb.Append("Max Handling Stat,");
        sb.Append("Max Strength Stat,");
        sb.Append("Max Boost Stat,");
        sb.Append("EnginePower,");
        sb.Append("Extra Engine Revs,");
        sb.Append("Tyres Fwd Efficiency,");
        sb.Append("Tyres Sideways Efficiency,");
        sb.Append("Extra Drift Secs For Boost,");
        sb.Append("Boost Force Factor,");
        sb.Append("Gearbox Efficiency,");
        sb.Append("Gearbox Extra Change Time,");
        sb.Append("Extra Weight,");
        sb.Append("Extra Time Drifting for Full Drift Ang Vel,");
        sb.Append("Extra Toughness,");
        return sb.ToString();
    }

    public string GetCSVLine(string vehicleId)
    {
        StringBuilder sb = new StringBuilder();
        // Values are quoted and comma-terminated, so each row ends with a comma. SplitCSVLine adds
        // nothing for it because no characters follow. Floats are written with six decimals.
        sb.Append(string.Format("\"{0}\",", vehicleId));
        sb.Append(string.Format("\"{0}\",", type));
        sb.Append(string.Format("\"{0}\",", numUpgradeLevels));
        sb.Append(string.Format("\"{0}\",", basePrice));
        sb.Append(string.Format("\"{0:0.000000}\",", priceExpFactor));
        sb.Append(string.Format("\"{0}\",", maxStatChange.topSpeed));
        sb.Append(string.Format("\"{0}\",", maxStatChange.acceleration));
        sb.Append(string.Format("\"{0}\",", maxStatChange.handling));
        sb.Append(string.Format("\"{0}\",", maxStatChange.strength));
        sb.Append(string.Format("\"{0}\",", maxStatChange.boost));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.enginePower));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.engineExtraRevs));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.tyreForwardEfficiency));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.tyreSidewaysEfficiency));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.extraDriftSecsForBoost));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.boostForceFactor));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.gearboxEfficiency));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.gearboxExtraChangeTime));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.extraWeight));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.extraTimeDriftingForFullDriftingAngVel));
        sb.Append(string.Format("\"{0:0.000000}\",", modifiers.extraToughness));
        return sb.ToString();
    }

    public void ReadCSVLine(StreamReader reader)
    {
        // Consumes exactly one line per call; a missing or short line leaves every field as it
        // was.
        if (reader.EndOfStream)
        { return; }

        string line = reader.ReadLine();
        var items = SplitCSVLine(line);
        // Items 0 and 1, the vehicle id and upgrade type, are not read back; only columns 2 to 20
        // are parsed.
        if (items.Count < 21)
        { return; }

        // A failed TryParse still writes 0 into its field, and other fields may already hold new
        // values. So every field is snapshotted first and all are restored together on any
        // failure.
        int prevNumUpgradeLevels = numUpgradeLevels;
        int prevBasePrice = basePrice;
        float prevPriceExpFactor = priceExpFactor;
        VehicleStats prevMaxStatChange = new VehicleStats();
        maxStatChange.CopyTo(prevMaxStatChange);
        VehicleUpgradeModifiers prevModifiers = new VehicleUpgradeModifiers(modifiers);

        bool parsedOk = true;
        parsedOk = int.TryParse(items[2], out numUpgradeLevels) && parsedOk;
        parsedOk = int.TryParse(items[3], out basePrice) && parsedOk;
        parsedOk = float.TryParse(items[4], out priceExpFactor) && parsedOk;
        parsedOk = int.TryParse(items[5], out maxStatChange.topSpeed) && parsedOk;
        parsedOk = int.TryParse(items[6], out maxStatChange.acceleration) && parsedOk;
        parsedOk = int.TryParse(items[7], out maxStatChange.handling) && parsedOk;
        parsedOk = int.TryParse(items[8], out maxStatChange.strength) && parsedOk;
        parsedOk = int.TryParse(items[9], out maxStatChange.boost) && parsedOk;
        parsedOk = float.TryParse(items[10], out modifiers.enginePower) && parsedOk;
        parsedOk = float.TryParse(items[11], out modifiers.engineExtraRevs) && parsedOk;
        parsedOk = float.TryParse(items[12], out modifiers.tyreForwardEfficiency) && parsedOk;
        parsedOk = float.TryParse(items[13], out modifiers.tyreSidewaysEfficiency) && parsedOk;
        parsedOk = float.TryParse(items[14], out modifiers.extraDriftSecsForBoost) && parsedOk;
        parsedOk = float.TryParse(items[15], out modifiers.boostForceFactor) && parsedOk;
        parsedOk = float.TryParse(items[16], out modifiers.gearboxEfficiency) && parsedOk;
        parsedOk = float.TryParse(items[17], out modifiers.gearboxExtraChangeTime) && parsedOk;
        parsedOk = float.TryParse(items[18], out modifiers.extraWeight) && parsedOk;
        parsedOk = float.TryParse(items[19], out modifiers.extraTimeDriftingForFullDriftingAngVel) && parsedOk;
        parsedOk = float.TryParse(items[20], out modifiers.extraToughness) && parsedOk;

        if (!parsedOk)
        {
            Debug.LogWarning("VehicleUpgradeConfig: could not parse CSV line, keeping previous values: " + line);
            numUpgradeLevels = prevNumUpgradeLevels;
            basePrice = prevBasePrice;
            priceExpFactor = prevPriceExpFactor;
            prevMaxStatChange.CopyTo(maxStatChange);
            modifiers.CopyFrom(prevModifiers);
        }
    }

    /// <summary>
    /// Splits on commas or semicolons outside quotes; quote characters toggle quoting and are
    /// dropped. For "a","b;c", the items are a and b;c. An empty last field is not added.
    /// </summary>
    public List<string> SplitCSVLine(string line)
    {
        StringBuilder    current = new StringBuilder();
        List<string> items = new List<string>();
        bool outsideQuotes = true;

        for (int i = 0; i < line.Length; ++i)
        {
            if (outsideQuotes)
            {
                if (line[i] == ',' || line[i] == ';')
                {
                    items.Add(current.ToString());
                    current.Clear();
                    continue;
                }
            }

            if (line[i] == '"')
            {
                outsideQuotes = !outsideQuotes;
            }
            else
            {
                current.Append(line[i]);
            }
        }

        if (current.Length > 0)
        {
            items.Add(current.ToString());
        }

        return items;
    }
}

[System.Serializable]
public class VehicleInfo
{
    public string id = "";
    public string nonLocName = "";
    /// <summary>
    /// Looked up on each access rather than stored.
    /// </summary>
    public string LocalizedName { get { return LocalizationManager.Get(nonLocName); } }

    public VehicleClass vehicleClass = VehicleClass.MuscleCars;

    public VehicleStats stats = new VehicleStats();

    public GameObject prefab;
    public GameObject menuPrefab;
    public UnlockCriteria unlockCriteria = new UnlockCriteria();

	public int price = 10000;
    
    // Display priority in menus. Vehicles with lower values are displayed first.
    public int showPriority;
    
    public VehicleUpgradeConfig engineUpgrades  = new VehicleUpgradeConfig(UpgradeType.Engine);
    public VehicleUpgradeConfig tyresUpgrades   = new VehicleUpgradeConfig(UpgradeType.Tyres);
    public VehicleUpgradeConfig boostUpgrades   = new VehicleUpgradeConfig(UpgradeType.Boost);
    public VehicleUpgradeConfig gearboxUpgrades = new VehicleUpgradeConfig(UpgradeType.Gearbox);
    public VehicleUpgradeConfig weightUpgrades  = new VehicleUpgradeConfig(UpgradeType.Weight);
    public VehicleUpgradeConfig driftUpgrades   = new VehicleUpgradeConfig(UpgradeType.Drift);

    /// <summary>
    /// Order matters: index 0 is the default and the fallback both in GetPaintjob and in
    /// UserVehiclePreferences.
    /// </summary>
    public PaintjobInfo[] paintjobs;

    public PaintjobInfo GetPaintjob(string id)
    {
        // Matching is case-insensitive through ToUpper. When nothing matches, the first paintjob
        // is returned, so the array must hold at least one entry.
        PaintjobInfo result = paintjobs[0];
        string idUpper  = id.ToUpper();

        for (int i = 0; i < paintjobs.Length; i++)
        {
            if (idUpper == paintjobs[i].name.ToUpper())
            {
                result = paintjobs[i];
                break;
            }
        }

        return result;
    }

    public PaintjobInfo GetPaintjob(string id, out int index)
    {
        // index stays 0 when nothing matches, pointing at the returned fallback.
        index = 0;

        PaintjobInfo result = paintjobs[0];
        string idUpper = id.ToUpper();

        for (int i = 0; i < paintjobs.Length; i++)
        {
            if (idUpper == paintjobs[i].name.ToUpper())
            {
                result = paintjobs[i];
                index = i;
                break;
            }
        }

        return result;
    }

    public VehicleStats GetStatsWithUpgrades(GarageCarInfo vehicleUserInfo)
    {
        VehicleStats    totalAdded = new VehicleStats();
        VehicleStats    result = new VehicleStats();
        stats.CopyTo(result);

        float t;
        // Each config adds its maxStatChange weighted by the share of its levels not yet bought.
        // With 3 levels and level 1 bought, 2/3 of the change is added; at level 3 nothing is
        // added. Clamp01 treats levels above the maximum as the maximum.
        t = 1.0f - Mathf.Clamp01((float)vehicleUserInfo.EngineUpgradeLevel / (float)engineUpgrades.numUpgradeLevels);
        totalAdded += t * engineUpgrades.maxStatChange;

        t = 1.0f - Mathf.Clamp01((float)vehicleUserInfo.TyresUpgradeLevel / (float)tyresUpgrades.numUpgradeLevels);
        totalAdded += t * tyresUpgrades.maxStatChange;

        t = 1.0f - Mathf.Clamp01((float)vehicleUserInfo.BoostUpgradeLevel / (float)boostUpgrades.numUpgradeLevels);
        totalAdded += t * boostUpgrades.maxStatChange;

        t = 1.0f - Mathf.Clamp01((float)vehicleUserInfo.GearboxUpgradeLevel / (float)gearboxUpgrades.numUpgradeLevels);
        totalAdded += t * gearboxUpgrades.maxStatChange;

        t = 1.0f - Mathf.Clamp01((float)vehicleUserInfo.WeightUpgradeLevel / (float)weightUpgrades.numUpgradeLevels);
        totalAdded += t * weightUpgrades.maxStatChange;

        t = 1.0f - Mathf.Clamp01((float)vehicleUserInfo.DriftUpgradeLevel / (float)driftUpgrades.numUpgradeLevels);
        totalAdded += t * driftUpgrades.maxStatChange;

        result += totalAdded;
        return result;
    }

    public VehicleStats GetStatsWithNoUpgrades()
    {
        var resultStats = new VehicleStats();
        stats.CopyTo(resultStats);

        // Adds each config's full maxStatChange, which equals GetStatsWithUpgrades with every
        // track at level 0.
        resultStats += engineUpgrades.maxStatChange;
        resultStats += tyresUpgrades.maxStatChange;
        resultStats += boostUpgrades.maxStatChange;
        resultStats += gearboxUpgrades.maxStatChange;
        resultStats += weightUpgrades.maxStatChange;
        resultStats += driftUpgrades.maxStatChange;

        return resultStats;
    }

    public VehicleUpgradeConfig GetUpgradeConfig(UpgradeType upgrade)
    {
        // Returns null for any type without a case here.
        VehicleUpgradeConfig config = null;
        switch (upgrade)
        {
            case UpgradeType.Engine:  config = engineUpgrades; break;
            case UpgradeType.Tyres:   config = tyresUpgrades; break;
            case UpgradeType.Boost:   config = boostUpgrades; break;
            case UpgradeType.Gearbox: config = gearboxUpgrades; break;
            case UpgradeType.Weight:  config = weightUpgrades; break;
            case UpgradeType.Drift:   config = driftUpgrades; break;
        }

        return config;
    }

    /// <summary>
    /// Applies the same weighting as GetStatsWithUpgrades to modifiers. Each config's modifiers are
    /// scaled by the fraction of levels remaining, then summed or multiplied into an accumulator
    /// that starts from neutral values.
    /// </summary>
    public VehicleUpgradeModifiers GetAccumulatedUpgradeModifiers(VehicleUpgradesInfo info)
    {
        VehicleUpgradeModifiers accumulated = new VehicleUpgradeModifiers();

        // Loops over every value from 0 up to UpgradeType.Count, so each one must map to a config
        // in GetUpgradeConfig.
        int numUpgradeTypes = (int)UpgradeType.Count;
        for (int i = 0; i < numUpgradeTypes; i++)
        {
            UpgradeType type = (UpgradeType)i;
            VehicleUpgradeConfig config = GetUpgradeConfig(type);
            int level = info.GetUpgradeLevel(type);
            int numLevels = config.numUpgradeLevels;
            // With 3 levels and level 2 bought, the weight is 1/3. An additive value of 0.6 then
            // contributes 0.2, and a factor of 1.3 contributes 1.1.
            var mod = Mathf.Clamp01(1.0f - (float)level / (float)numLevels) * config.modifiers;
            accumulated.ApplyModifiers(mod);
        }
        return accumulated;
    }
}
