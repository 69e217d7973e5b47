namespace Porting
{
    // Holds the game's achievements, indexed by their AchievementType.
    public abstract class BaseAchievementsManager
    {
        protected BaseAchievement[] achievements;

        protected BaseAchievementsManager()
        {
            CreateAchievements();
        }

        // Fills achievements (one per achievement type, in type order)
        public abstract void CreateAchievements();
    }
}
