using UnityEngine;

namespace Shared.Menus
{
    // The Xbox One gamer picture and tag of the menus; the PC build's screens only hide it.
    public class MainMenuXboxOneGamerInfo : MonoBehaviour
    {
    }
}
