/*
 * Unlocks once every cup in the career definition is in any state other than Locked, as reported
 * by the user's unlock info.
 */
namespace STC2
{
	public class CareerUnlockAllCupsAchievement : BaseAchievement
	{
		public override int AchievementType {get { return (int) STC2.AchievementType.CareerUnlockAllCups; } }
		public override AchievementType Type { get { return STC2.AchievementType.CareerUnlockAllCups; } }

		public CareerUnlockAllCupsAchievement(AchievementsManager manager) : base(manager) { }

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			UnlocksUserInfo userUnlocksInfo = GameSetupInfo.Instance.UserInfo.careerInfo.unlocksInfo;
			CareerDefinition careerDefinition = CareerDefinition.Instance;
			bool allUnlocked = true;
			// Stops at the first locked cup. With zero cups the loop never runs and the result is
			// true.
			for (int i = 0; allUnlocked && i < careerDefinition.cups.Length; ++i)
			{
				allUnlocked = userUnlocksInfo.IsCupUnlocked(i) != UnlockState.Locked;
			}

			return allUnlocked;
		}
	}
}
