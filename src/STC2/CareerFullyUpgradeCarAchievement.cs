/*
 * Unlocks once any owned car reports IsFullyUpgraded. It reads the garage rather than the stats
 * argument.
 */
namespace STC2
{
	public class CareerFullyUpgradeCarAchievement : BaseAchievement
	{
		public override int AchievementType { get { return (int) STC2.AchievementType.CareerFullyUpgradeCar; } }
		public override AchievementType Type { get { return STC2.AchievementType.CareerFullyUpgradeCar; } }

		public CareerFullyUpgradeCarAchievement(AchievementsManager manager) : base(manager) { }

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			GarageUserInfo userGarageInfo = GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo;
			bool hasFullyUpgradedCar = false;
			// The loop body is empty: the test runs in the increment clause, and the condition
			// stops at the first fully upgraded car. With no owned cars the flag stays false.
			for (int i = 0; !hasFullyUpgradedCar && i < userGarageInfo.ownedCars.Count; hasFullyUpgradedCar = userGarageInfo.ownedCars[i].IsFullyUpgraded(), ++i)
			{
			}

			return hasFullyUpgradedCar;
		}
	}
}
