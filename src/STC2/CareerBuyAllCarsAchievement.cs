/*
 * Unlocks once the number of owned cars reaches the number of vehicles listed by VehicleManager.
 * It reads the garage directly, ignores the stats argument, and compares only counts, not which
 * cars are owned.
 */
namespace STC2
{
	public class CareerBuyAllCarsAchievement : BaseAchievement
	{
		public override int AchievementType { get { return (int) STC2.AchievementType.CareerBuyAllCars; } }
		public override AchievementType Type { get { return STC2.AchievementType.CareerBuyAllCars; } }
		public CareerBuyAllCarsAchievement(AchievementsManager manager) : base(manager) { }

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			GarageUserInfo userGarageInfo = GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo;
			int numVehiclesAvailable = VehicleManager.Instance.vehicles.Length;
			return userGarageInfo.ownedCars.Count >= numVehiclesAvailable;
		}
	}
}
