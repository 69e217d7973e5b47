using Steamworks;

namespace Porting
{
    // One platform achievement. Unlocking it stores it in the platform (Steam) when available, where
    // the unlock state is also read from; without a platform the state lives for the session.
    public abstract class BaseAchievement
    {
        protected BaseAchievementsManager manager;

        private bool unlocked;

        public abstract int AchievementType { get; }
        public abstract string AchievementName { get; }
        public abstract string AchievementDesc { get; }
        public abstract int PSNAchievementId { get; }
        public abstract string SteamAchievementName { get; }

        public bool Unlocked
        {
            get
            {
                if (!unlocked && SteamManager.Initialized)
                {
                    SteamUserStats.GetAchievement(SteamAchievementName, out unlocked);
                }

                return unlocked;
            }
        }

        public BaseAchievement(BaseAchievementsManager manager)
        {
            this.manager = manager;
        }

        // True when the stats (or the game state) meet the achievement's condition
        public abstract bool MustUnlock(BaseUserStats baseStats);

        public void UnlockAchievement(bool notify)
        {
            if (Unlocked)
            {
                return;
            }

            unlocked = true;

            if (SteamManager.Initialized)
            {
                SteamUserStats.SetAchievement(SteamAchievementName);

                // Storing the stats is what makes the platform show its unlock popup
                if (notify)
                {
                    SteamUserStats.StoreStats();
                }
            }

            Logger.LogFormat(LogChannels.Steam, "Achievement unlocked: {0} ({1})", SteamAchievementName, AchievementType);
        }
    }
}
