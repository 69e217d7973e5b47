/*
 * Common base for the game's achievements. It derives the localization keys and the Steam name
 * from the Type enum name in upper case, for example "WIN1RACE" and "WIN1RACE_DESC". It also adds
 * race start and race finish hooks that do nothing unless overridden.
 */
using Shared.Menus;

namespace STC2
{
	public abstract class BaseAchievement : Porting.BaseAchievement
	{
		public abstract AchievementType Type { get; }
		override public string AchievementName { get { return LocalizationManager.Get(Type.ToString().ToUpper()); } }
		override public string AchievementDesc { get { return LocalizationManager.Get(Type.ToString().ToUpper() + "_DESC"); } }
		/// <summary>
		/// Reuses the integer AchievementType value as the PSN id.
		/// </summary>
		override public int PSNAchievementId { get { return AchievementType; } }
		override public string SteamAchievementName { get { return Type.ToString().ToUpper(); } }
		public BaseAchievement(AchievementsManager manager) : base(manager) { }

		public virtual void RaceStarted()
		{
		}
		public virtual void RaceFinished()
		{
		}
	}
}
