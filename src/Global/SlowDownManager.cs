/*
 * Plays crash slow motion by animating Time.timeScale. Init must run first to take the config and
 * the normal fixed timestep, and it allows slow-downs only in games with at most one local player
 * that are not online. StartCrashSlowDown starts the effect. Update, called each frame, follows
 * the curve in unscaled time until the duration ends, then StopSlowDownTime restores normal time.
 */
using UnityEngine;

public class SlowDownManager 
{
    #region Attributes
    
    RaceManager raceMgr;
    SlowDownConfig config;

    // State
    protected bool slowingDownTime = false;
    protected float timer = 0.0f;
    protected AnimationCurve currSlowDownCurve;
    protected float currSlowDownDuration;

    #endregion

    #region Public

    bool allowSlowDowns = true;
    float defaultFixedDeltaTime = 1.0f / 60.0f;

    #endregion

    #region Main Methods

    public SlowDownManager()
    {

    }

    public void Init(RaceManager raceMgr, VehicleManager vehMgr)
    {
        this.raceMgr = raceMgr;

        config = vehMgr.crashAnimsConfig.slowDownConfig;

        defaultFixedDeltaTime = Time.fixedDeltaTime;

        GameSetupInfo gameSetup = GameSetupInfo.Instance;
        allowSlowDowns = gameSetup.NumLocalPlayers <= 1 && gameSetup.gameType != GameType.Online;
    }

    public void Update()
    {
        if (!slowingDownTime)
            return;

        // Uses unscaled time, so the effect lasts its real duration however far time is slowed.
        float dt = Time.unscaledDeltaTime;

        timer += dt;

        if (timer < currSlowDownDuration)
        {
            // The physics step shrinks with the time scale but never below minFixedDTSlowDown of
            // normal; a scale of 0.05 with a minimum of 0.1 and a 1/60 step gives 1/600.
            float t = Mathf.Clamp01(timer / currSlowDownDuration);
            float timeMultiplier = currSlowDownCurve.Evaluate(t);
            Time.timeScale = timeMultiplier;
            float fixedDTMultiplier = Mathf.Max(config.minFixedDTSlowDown, timeMultiplier);
            Time.fixedDeltaTime = defaultFixedDeltaTime * fixedDTMultiplier;
        }
        else
        {
            StopSlowDownTime();
        }
    }
    
    public void StopSlowDownTime()
    {
        slowingDownTime = false;
        Time.timeScale = 1.0f;
        Time.fixedDeltaTime = defaultFixedDeltaTime;
    }    
    
    public void StartCrashSlowDown()
    {
        if (!allowSlowDowns)
            return;

        slowingDownTime = true;
        timer = 0.0f;
        currSlowDownDuration = config.crashSlowDownDuration;
        currSlowDownCurve = config.crashSlowDown;
    }

    #endregion

    [System.Serializable]
    public class SlowDownConfig
    {
        public float minFixedDTSlowDown = 0.1f;
        public float crashSlowDownDuration = 5.0f;
        /// <summary>
        /// The default curve is a constant 1, so without tuning a crash slow-down leaves time
        /// unchanged.
        /// </summary>
        public AnimationCurve crashSlowDown = AnimationCurve.Constant(0.0f, 1.0f, 1.0f);
    }
}
