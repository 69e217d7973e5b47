// Game-wide constants: scene names and the career reward tables.
public static class GameConstants
{
    public const string MenusScene = "Menus";

    // Scene that shows the loading screen while GameSetupInfo.levelToLoad loads (LoadingScreenController)
    public const string LoadingScene = "loading";

    // Career points for a cup's final position (0 = winner). Winning all 12 cups gives 480 points
    // (CareerWinAllCups achievement), half of that is the CareerHalfCareerPoints one.
    public static readonly int[] PointsRewardPerCupPos = { 40, 30, 24, 18, 14, 10, 6, 2 };

    // Cup points for each event's finishing position; the cup standings add them up
    public static readonly int[] PointsRewardPerEventPos = { 10, 8, 6, 5, 4, 3, 2, 1 };

    // Share of the first position's money paid to each finishing position (events and cups)
    public static readonly float[] MoneyRewardsPerPos = { 1.0f, 0.7f, 0.5f, 0.35f, 0.25f, 0.15f, 0.1f, 0.05f };
}
