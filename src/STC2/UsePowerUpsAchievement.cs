/*
 * Unlocks once the totalPowerUpsUsed stat reaches the count given to the constructor. The manager
 * creates three instances, for 10, 100 and 1000, and retests them in
 * CheckPowerUpRelatedAchievements.
 */
namespace STC2
{
	public class UsePowerUpsAchievement : BaseAchievement
	{
		AchievementType type;
		int numPowerUpsToUnlock;

		public override int AchievementType { get { return (int) type; } }
		public override AchievementType Type { get { return type; } }
		public UsePowerUpsAchievement(AchievementsManager manager, int numPowerUpsToUnlock, AchievementType achType) : base(manager)
		{ 
			this.numPowerUpsToUnlock = numPowerUpsToUnlock;
			this.type = achType;
		}

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			UserStats stats = baseStats as UserStats;
			return stats.totalPowerUpsUsed >= numPowerUpsToUnlock;
		}
	}
}
