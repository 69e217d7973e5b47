/*
 * Unlocks when totalRacedDistance, kept in metres, reaches the given distance. It rechecks itself
 * after every race through RaceFinished, so it does not wait for the manager's full sweep.
 */
namespace STC2
{
	public class DriveDistanceAchievement : BaseAchievement
	{
		AchievementType type;
		float distanceToDrive;

		public override int AchievementType { get { return (int) type; } }
		public override AchievementType Type { get { return type; } }
		public DriveDistanceAchievement(AchievementsManager manager, float distToDrive, AchievementType achType) : base(manager)
		{ 
			this.distanceToDrive = distToDrive;
			this.type = achType;
		}

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			UserStats stats = baseStats as UserStats;
			return stats.totalRacedDistance >= distanceToDrive;
		}

		public override void RaceFinished()
		{
			// Returning early once unlocked prevents repeated unlock calls on later races.
			if (this.Unlocked)
				return;

			Porting.BaseUserStats baseUserStats = GameSetupInfo.Instance.userInfo.BaseUserStats;
			if (MustUnlock(baseUserStats))
			{
				UnlockAchievement(true);
			}
		}
	}
}
