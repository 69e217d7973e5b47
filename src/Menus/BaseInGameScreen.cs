/*
 * Refreshes this in-game screen's input state each frame, from the user's Rewired player when one
 * is assigned and otherwise from the game's default input type.
 */
using UnityEngine;

using Shared;
using Shared.Menus;
using Shared.Inputs;

namespace Menus
{
    public abstract class BaseInGameScreen : BaseScreen<InGameScreenType>
    {
        protected override void GatherInputs()
        {
            Rewired.Player player = GameSetupInfo.Instance.userInfo.RewiredPlayer;
            if(player != null)
            {
                inputs.Update(player);
            }
            else
            {
                InputType inputType = GameSetupInfo.Instance.DefaultInputType;
                inputs.Update(inputType);
            }
        }
    }
}
