/*
 * Base for front-end menu screens; it exposes the screen manager as a MenuManagerUUI and reads
 * input from the user's Rewired player, or from the default input type when no player is assigned.
 */
using UnityEngine;

using Shared;
using Shared.Menus;
using Shared.Inputs;

namespace Menus
{
    public abstract class BaseMenuScreen : BaseScreen<MenuScreenType>
    {
        /// <summary>
        /// The cast throws if the manager driving this screen is not a MenuManagerUUI.
        /// </summary>
        public MenuManagerUUI Manager { get { return (MenuManagerUUI)manager; } }

        protected override void GatherInputs()
        {
            InputType inputType = GameSetupInfo.Instance.DefaultInputType;
            Rewired.Player player = GameSetupInfo.Instance.userInfo.RewiredPlayer;
            if(player != null)
            {
                inputs.Update(player);
            }
            else
            {
                inputs.Update(inputType);
            }
        }
    }
}
