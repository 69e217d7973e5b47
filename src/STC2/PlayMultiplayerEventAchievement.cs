/*
 * Never unlocks from stats, since MustUnlock returns false. Instead, RaceFinished unlocks it after
 * any online game, or after a single race with more than one local player on the same machine.
 * Other game types with several local players do not count.
 */
namespace STC2
{
	public class PlayMultiplayerEventAchievement : BaseAchievement
	{
		public override int AchievementType { get { return (int) STC2.AchievementType.PlayMultiplayer; } }
		public override AchievementType Type { get { return STC2.AchievementType.PlayMultiplayer; } }

		public PlayMultiplayerEventAchievement(AchievementsManager manager) : base(manager) { }

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			return false;
		}

		public override void RaceFinished()
		{
			if (this.Unlocked)
				return;

			GameSetupInfo setupInfo = GameSetupInfo.Instance;

			GameType gameType = setupInfo.gameType;
			// 2 players in the same splitscreen machine
			if (gameType == GameType.Online || (gameType == GameType.SingleRace && setupInfo.NumLocalPlayers > 1))
			{
				UnlockAchievement(true);
			}
		}
	}
}
