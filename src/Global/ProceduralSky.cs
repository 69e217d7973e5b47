/*
 * Keeps a time of day and turns it into sky and sun settings by blending between keyframes sorted
 * by time, wrapping across midnight. With cycleDayNight set, Update advances the clock by real
 * time multiplied by cycleTimeFactor and applies the result to the sun light and skybox material
 * every frame. Otherwise UpdateSkyToCurrentTime applies the hour and minute fields when called.
 * Start sorts the keyframes and seeds the clock from hour and minute.
 */
using UnityEngine;
using Shared;
using Shared.Maths;

public class ProceduralSky : MonoBehaviour
{
    public const int MinutesInDay = 1440;

    /// <summary>
    /// At 1800, one real second equals 30 virtual minutes, so a full day lasts 86400 / 1800 = 48
    /// real seconds.
    /// </summary>
    public float cycleTimeFactor = 1800.0f; // How fast (seconds per second) to cycle day (so, how long each (virtual) day lasts
    public bool cycleDayNight = false;

    [HideInInspector] public int hour = 12;
    [HideInInspector] public int minute = 0;

    public Light sunLight = null;

    [System.Serializable]
    public struct TimeOfDaySky
    {
        [Range(0, 23)] public int hour;
        [Range(0, 59)] public int minute;
        public ProceduralSkyConfig config;

        public TimeOfDaySky(int hour, int minute)
        {
            this.hour = hour;
            this.minute = minute;
            this.config = new ProceduralSkyConfig();
        }

        public float GetTimeOfDayProp()
        {
            // Fraction of the day: 18:00 gives 1080 / 1440 = 0.75.
            return (60.0f * hour + minute) / MinutesInDay;
        }

        public static float GetTimeOfDayProp(int hour, int minute)
        {
            return (60.0f * hour + minute) / MinutesInDay;
        }

        public static int CompareTimeOfDaySky(TimeOfDaySky a, TimeOfDaySky b)
        {
            int aTotalMins = a.hour * 60 + a.minute;
            int bTotalMins = b.hour * 60 + b.minute;
            // Negative when a is earlier, zero when equal and positive when later, as Array.Sort
            // expects.
            return aTotalMins - bTotalMins;
        }
    }
    public TimeOfDaySky[] skyDayConfigs = new TimeOfDaySky[] { new TimeOfDaySky(12, 0) }; // Keys. sky configuration at certain time of the day. When we don't have any we use the default
    private ProceduralSkyConfig skyConfig = new ProceduralSkyConfig(); // Actual one we use

    public ProceduralSkyConfig SkyConfig => skyConfig;
    private float cycleDayNightTime = 0.0f;

    #region MonoBehaviour
    private void Start()
    {
        SortSkyConfigs(); // Ensure they are sorted by time of the day

        // The clock counts seconds since midnight: 12:00 gives 43200.
        cycleDayNightTime = hour * 3600.0f + minute * 60.0f;
    }

    private void Update()
    {
        if (cycleDayNight)
        {
            float addSeconds = Time.deltaTime * cycleTimeFactor;
            cycleDayNightTime += addSeconds;
            if (cycleDayNightTime >= 3600 * 24)
                cycleDayNightTime -= 3600 * 24;

            // Example: 45000 s gives hour 12, leaving 1800 s, which gives minute 30.
            hour = Mathf.FloorToInt(cycleDayNightTime / 3600);
            float timeWithOnlyMins = cycleDayNightTime - hour * 3600;
            minute = Mathf.FloorToInt(timeWithOnlyMins / 60);

            // The clock is passed in minutes, the unit UpdateSkyConfigToTime expects.
            UpdateSkyConfigToTime(cycleDayNightTime / 60.0f, ref skyConfig);

            ApplySkyConfig(skyConfig);
        }
    }
    #endregion

    public void SortSkyConfigs()
    {
        // Ensure they are sorted by increasing time of the day
        System.Array.Sort(skyDayConfigs, TimeOfDaySky.CompareTimeOfDaySky);
    }

    public void UpdateSkyToCurrentTime()
    {
        float minutesInDay = 60.0f * hour + minute;
        UpdateSkyConfigToTime(minutesInDay, ref skyConfig);

        ApplySkyConfig(skyConfig);
    }

    /// <summary>
    /// Copies the current sky settings onto the sun light's direction, color and intensity, and
    /// onto the RenderSettings skybox material.
    /// </summary>
    public void ApplySkyConfig(ProceduralSkyConfig config)
    {
        sunLight.transform.forward = skyConfig.sunLightDir;
        sunLight.color = skyConfig.sunColor;
        sunLight.intensity = skyConfig.sunLightIntensity;

        Material skyMat = RenderSettings.skybox;
        skyConfig.ApplyToSkyMat(skyMat);
    }

    /// <summary>
    /// A single keyframe is blended with itself, which yields its own config. Otherwise the loop
    /// finds the first keyframe at or after the time, and from is the keyframe before it, or the
    /// last keyframe when the match is the first one. If no keyframe is later, the blend wraps from
    /// the last keyframe to the first.
    /// </summary>
    public void UpdateSkyConfigToTime(float minutesInDay, ref ProceduralSkyConfig skyConfig)
    {
        if (skyDayConfigs.Length == 1)
        {
            ProceduralSkyConfig.Lerp(skyDayConfigs[0].config, skyDayConfigs[0].config, 0.5f, ref skyConfig);
            return;
        }

        float prop = minutesInDay / MinutesInDay;

        // Find where we are in the day
        TimeOfDaySky from = skyDayConfigs[skyDayConfigs.Length - 1];
        TimeOfDaySky to = skyDayConfigs[0];
        bool found = false;
        for (int i = 0; !found && i < skyDayConfigs.Length; ++i)
        {
            to = skyDayConfigs[i];
            float overProp = to.GetTimeOfDayProp();

            found = prop <= overProp;

            if (!found)
                from = to;
        }
        if (!found)
        {
            from = skyDayConfigs[skyDayConfigs.Length - 1];
            to = skyDayConfigs[0];
        }

        float pFrom = from.GetTimeOfDayProp();
        float pTo = to.GetTimeOfDayProp();
        // Unwraps midnight. With keys at 06:00 (0.25) and 18:00 (0.75), 03:00 (0.125) gives from
        // 0.75 and to 1.25, and prop becomes 1.125, so t = 0.375 / 0.5 = 0.75. At 21:00 (0.875),
        // prop stays as it is and t = 0.25.
        if (pTo < pFrom)
        {
            pTo += 1.0f;

            if (prop < pFrom)
                prop += 1.0f;
        }
        float pBetweenFromAndTo = Mathf.Clamp01((prop - pFrom) / (pTo - pFrom));
        ProceduralSkyConfig.Lerp(from.config, to.config, pBetweenFromAndTo, ref skyConfig);
    }
}
