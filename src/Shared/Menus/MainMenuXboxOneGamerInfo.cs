using TMPro;
using UnityEngine;

namespace Shared.Menus
{
    // The signed-in platform user's name (gamer tag), shown in the menus.
    public class MainMenuXboxOneGamerInfo : MonoBehaviour
    {
        public TextMeshProUGUI gamerTagLabel;

        private void OnEnable()
        {
            GenericUserManager userMgr = GenericUserManager.Instance;
            gamerTagLabel.text = userMgr != null && userMgr.SignedIn ? userMgr.UserName : "";
        }
    }
}
