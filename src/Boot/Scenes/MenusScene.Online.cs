using UnityEngine;
using Menus;

namespace Boot
{
    public static partial class MenusScene
    {
        static void BuildOnlineScreens(Transform canvas)
        {
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<OnlineMainMenuScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<OnlineErrorScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<OnlineChooseLobbyScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<OnlineCreateLobbyScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<OnlineInLobbyScreen>(canvas));
        }
    }
}
