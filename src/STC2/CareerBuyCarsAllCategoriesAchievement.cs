/*
 * Unlocks once the owned cars cover every vehicle category, treating each vehicleClass value as a
 * bit flag. The stats argument is not used.
 */
namespace STC2
{
	public class CareerBuyCarsAllCategoriesAchievement : BaseAchievement
	{
		public override int AchievementType { get { return (int) STC2.AchievementType.CareerBuyCarsAllCategories; } }
		public override AchievementType Type { get { return STC2.AchievementType.CareerBuyCarsAllCategories; } }
		public CareerBuyCarsAllCategoriesAchievement(AchievementsManager manager) : base(manager) { }

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			GarageUserInfo userGarageInfo = GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo;
			VehicleManager vm = VehicleManager.Instance;

			// Start with all category bits set to 1
			int numCategoriesMissing = 31;
			for (int i = 0; i < userGarageInfo.ownedCars.Count; ++i)
			{
				GarageCarInfo carInfo = userGarageInfo.ownedCars[i];
				VehicleInfo vehInfo = vm.GetVehicleInfo(carInfo.carId);
				numCategoriesMissing = numCategoriesMissing & ~((int) vehInfo.vehicleClass);
			}

			return numCategoriesMissing == 0;
		}
	}
}
