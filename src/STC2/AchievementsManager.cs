/*
 * Builds the game's fixed set of achievements and decides when each one unlocks.
 * CreateAchievements fills an array indexed by AchievementType. CheckAchievementsUnlock tests
 * every entry against the current user stats, while each Check... method retests only the entries
 * tied to one kind of event and always notifies. RaceStarted and RaceFinished forward race events
 * to every achievement, and LocalPlayerFinishedRace goes straight to the finish-destroyed entry.
 * Each test skips entries that are already unlocked, so repeated calls never unlock anything
 * twice.
 */
namespace STC2
{
	public class AchievementsManager : Porting.BaseAchievementsManager
	{
		/// <summary>
		/// 500 miles at about 1609.34 metres per mile gives 804670. DriveDistanceAchievement
		/// compares this value against a distance stat kept in metres.
		/// </summary>
		private const int DRIVE_DISTANCE_500_MILES = 804670; // meters!

		public AchievementsManager() : base()
		{
		}

		override public void CreateAchievements()
		{
			// Other methods index this array by (int)AchievementType, so each entry must sit at
			// the position of its own type; reordering these lines without the enum makes those
			// lookups hit the wrong achievement. The career thresholds are the first-place cup
			// reward times 12, and half of that using integer division: a reward of 40 gives 480
			// and 240.
			achievements = new Porting.BaseAchievement[(int) AchievementType.Count]
			{
				new WinEventsAchievement(this, 1, RaceTypeMask.All, AchievementType.Win1Race),
				new WinEventsAchievement(this, 1, RaceTypeMask.DestructionDerbyMask, AchievementType.Win1DemolitionDerby),
				new WinEventsAchievement(this, 100, RaceTypeMask.All, AchievementType.Win100Events),
				new PlayMultiplayerEventAchievement(this),
				new UsePowerUpsAchievement(this, 10, AchievementType.Use10PowerUps),
				new UsePowerUpsAchievement(this, 100, AchievementType.Use100PowerUps),
				new UsePowerUpsAchievement(this, 1000, AchievementType.Use1000PowerUps),
				new DriveDistanceAchievement(this, DRIVE_DISTANCE_500_MILES, AchievementType.Race500Miles),
				new DestroyCarsAchievement(this, 100, AchievementType.Destroy100Cars),
				new FinishDestroyedAchievement(this),
				new CareerUnlockAllCupsAchievement(this),
				new CareerWinPointsAchievement(this, AchievementType.CareerHalfCareerPoints, (GameConstants.PointsRewardPerCupPos[0] * 12) / 2),
				new CareerWinPointsAchievement(this, AchievementType.CareerWinAllCups, (GameConstants.PointsRewardPerCupPos[0] * 12)),
				new CareerBuyCarsAllCategoriesAchievement(this),
				new CareerFullyUpgradeCarAchievement(this),
				new CareerBuyAllCarsAchievement(this)
			};
		}

		/// <summary>
		/// This overload notifies about every unlock it finds.
		/// </summary>
		public void CheckAchievementsUnlock()
		{
			CheckAchievementsUnlock(true);
		}

		/// <summary>
		/// Tests every locked achievement against the stats held in GameSetupInfo. notifyUnlocks is
		/// passed straight to UnlockAchievement, so passing false unlocks achievements without
		/// notification.
		/// </summary>
		public void CheckAchievementsUnlock(bool notifyUnlocks)
		{
			Porting.BaseUserStats baseUserStats = GameSetupInfo.Instance.userInfo.BaseUserStats;
			for (int i = 0; i < achievements.Length; ++i)
			{
				if (!achievements[i].Unlocked && achievements[i].MustUnlock(baseUserStats))
				{
					achievements[i].UnlockAchievement(notifyUnlocks);
				}
			}
		}

		public void RaceStarted()
		{
			for (int i = 0; i < achievements.Length; ++i)
			{
				// This cast relies on every entry deriving from STC2.BaseAchievement, which holds
				// for each entry CreateAchievements makes. The hook does nothing unless a subclass
				// overrides it.
				var baseAchievement = (achievements[i] as BaseAchievement);
				baseAchievement.RaceStarted();
			}
		}

		public void RaceFinished()
		{
			for (int i = 0; i < achievements.Length; ++i)
			{
				var baseAchievement = (achievements[i] as BaseAchievement);
				baseAchievement.RaceFinished();
			}
		}

		public void LocalPlayerFinishedRace(LogicPlayer player)
		{
			// Looked up by index, so this relies on the FinishDestroyed entry sitting at its enum
			// position.
			FinishDestroyedAchievement achievement = (achievements[(int) AchievementType.FinishDestroyed] as FinishDestroyedAchievement);
			achievement.LocalPlayerFinishedRace(player);
		}

		/// <summary>
		/// Retests only the 100-cars-destroyed achievement rather than the whole array.
		/// </summary>
		public void CheckCrashRelatedAchievements()
		{
			Porting.BaseUserStats baseUserStats = GameSetupInfo.Instance.userInfo.BaseUserStats;
			if (!achievements[(int) AchievementType.Destroy100Cars].Unlocked && achievements[(int) AchievementType.Destroy100Cars].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.Destroy100Cars].UnlockAchievement(true);
		}

		/// <summary>
		/// Tests all three power-up thresholds in ascending order, so one call can unlock several
		/// of them. For example, going from 9 to 150 uses unlocks both the 10 and the 100
		/// achievements.
		/// </summary>
		public void CheckPowerUpRelatedAchievements()
		{
			Porting.BaseUserStats baseUserStats = GameSetupInfo.Instance.userInfo.BaseUserStats;
			if (!achievements[(int) AchievementType.Use10PowerUps].Unlocked && achievements[(int) AchievementType.Use10PowerUps].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.Use10PowerUps].UnlockAchievement(true);

			if (!achievements[(int) AchievementType.Use100PowerUps].Unlocked && achievements[(int) AchievementType.Use100PowerUps].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.Use100PowerUps].UnlockAchievement(true);

			if (!achievements[(int) AchievementType.Use1000PowerUps].Unlocked && achievements[(int) AchievementType.Use1000PowerUps].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.Use1000PowerUps].UnlockAchievement(true);			
		}

		/// <summary>
		/// These three achievements read the owned cars in the garage, so the stats fetched here
		/// are passed in but not used by them.
		/// </summary>
		public void CheckCareerVehicleRelatedAchievement()
		{
			Porting.BaseUserStats baseUserStats = GameSetupInfo.Instance.userInfo.BaseUserStats;
			if (!achievements[(int) AchievementType.CareerBuyAllCars].Unlocked && achievements[(int) AchievementType.CareerBuyAllCars].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.CareerBuyAllCars].UnlockAchievement(true);

			if (!achievements[(int) AchievementType.CareerFullyUpgradeCar].Unlocked && achievements[(int) AchievementType.CareerFullyUpgradeCar].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.CareerFullyUpgradeCar].UnlockAchievement(true);

			if (!achievements[(int) AchievementType.CareerBuyCarsAllCategories].Unlocked && achievements[(int) AchievementType.CareerBuyCarsAllCategories].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.CareerBuyCarsAllCategories].UnlockAchievement(true);
		}

		/// <summary>
		/// Covers the career points and cup-unlock achievements, which read the career info
		/// directly.
		/// </summary>
		public void CheckCareerRaceRelatedAchievement()
		{
			Porting.BaseUserStats baseUserStats = GameSetupInfo.Instance.userInfo.BaseUserStats;
			if (!achievements[(int) AchievementType.CareerHalfCareerPoints].Unlocked && achievements[(int) AchievementType.CareerHalfCareerPoints].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.CareerHalfCareerPoints].UnlockAchievement(true);

			if (!achievements[(int) AchievementType.CareerUnlockAllCups].Unlocked && achievements[(int) AchievementType.CareerUnlockAllCups].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.CareerUnlockAllCups].UnlockAchievement(true);

			if (!achievements[(int) AchievementType.CareerWinAllCups].Unlocked && achievements[(int) AchievementType.CareerWinAllCups].MustUnlock(baseUserStats))
				achievements[(int) AchievementType.CareerWinAllCups].UnlockAchievement(true);
		}
	}
}
