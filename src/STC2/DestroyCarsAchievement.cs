/*
 * Unlocks once the totalCarsDestroyed stat reaches the threshold given to the constructor,
 * inclusive. The manager retests it in CheckCrashRelatedAchievements as well as in the full sweep.
 */
namespace STC2
{
	public class DestroyCarsAchievement : BaseAchievement
	{
		AchievementType type;
		int numCarsToDestroy;

		public override int AchievementType { get { return (int) type; } }
		public override AchievementType Type { get { return type; } }
		public DestroyCarsAchievement(AchievementsManager manager, int numCarsToDestroy, AchievementType achType) : base(manager)
		{ 
			this.numCarsToDestroy = numCarsToDestroy;
			this.type = achType;
		}

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			// The as-cast needs an STC2.UserStats object; any other type gives null here.
			UserStats stats = baseStats as UserStats;
			return stats.totalCarsDestroyed >= numCarsToDestroy;
		}
	}
}
