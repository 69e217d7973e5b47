/*
 * HUD variant that adds a second player's widgets.
 */
namespace Menus
{
    public class HUDTwoPlayers : HUD
    {
        public override InGameScreenType Type { get { return InGameScreenType.HUDTwoPlayers; } }

        public PlayerHUD player2HUD;
    }
}
