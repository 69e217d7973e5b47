using System;

namespace STC2
{
	/// <summary>
	/// One class serves two achievements. The constructor sets the type it reports and the career
	/// points it needs, replacing the field defaults below, and the achievement unlocks when career
	/// points reach that threshold, inclusive.
	/// </summary>
	public class CareerWinPointsAchievement : BaseAchievement
	{
		public override int AchievementType { get { return (int) type; } }
		public override AchievementType Type { get { return type; } }

		AchievementType type = STC2.AchievementType.CareerHalfCareerPoints;
		int minPoints = 240;

		public CareerWinPointsAchievement(AchievementsManager manager, AchievementType type, int pointsToEarn) : base(manager)
		{
			this.type = type;
			this.minPoints = pointsToEarn;
		}

		public override bool MustUnlock(Porting.BaseUserStats baseStats)
		{
			return GameSetupInfo.Instance.UserInfo.careerInfo.Points >= minPoints;
		}
	}
}
