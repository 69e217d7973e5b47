/*
 * Unlocks once the wins counted over the given race type mask reach the target, using the per-type
 * win arrays in UserStats. It rechecks itself after each race, so it can unlock at the finish
 * without a manager sweep. The manager builds instances for one win of any type, one demolition
 * derby win and 100 wins.
 */
namespace STC2
{
	public class WinEventsAchievement : BaseAchievement
	{
		AchievementType type;

		RaceTypeMask eventTypes;
		int numGamesToWin;

		public override int AchievementType { get { return (int) type; } }
		public override AchievementType Type { get { return type; } }
		public WinEventsAchievement(AchievementsManager manager, int numGamesToWin, RaceTypeMask eventTypes, AchievementType achType) : base(manager)
		{ 
			this.numGamesToWin  = numGamesToWin;
			this.eventTypes 	= eventTypes;
			this.type 			= achType;
		}

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			UserStats stats = baseStats as UserStats;
			return stats.GetTotalEventsWon(eventTypes) >= numGamesToWin;
		}

		public override void RaceFinished()
		{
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
