/*
 * MustUnlock always returns false, so the manager's stat sweeps never unlock this achievement.
 * Only LocalPlayerFinishedRace can unlock it, when the event is a battle, normal or death race and
 * the local player's car is in a crash state at the finish.
 */
namespace STC2
{
	public class FinishDestroyedAchievement : BaseAchievement
	{
		public override int AchievementType { get { return (int) STC2.AchievementType.FinishDestroyed; } }
		public override AchievementType Type { get { return STC2.AchievementType.FinishDestroyed; } }

		public FinishDestroyedAchievement(AchievementsManager manager) : base(manager) { }

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			return false;
		}

		public void LocalPlayerFinishedRace(LogicPlayer player)
		{
			if (this.Unlocked)
				return;

			RaceType raceType = GameSetupInfo.Instance.eventSetup.eventType;
			if (raceType == RaceType.BattleRace || raceType == RaceType.NormalRace || raceType == RaceType.DeathRace)
			{
				if (player.Car.InCrash)
				{
					UnlockAchievement(true);
				}
			}
		}
	}
}
