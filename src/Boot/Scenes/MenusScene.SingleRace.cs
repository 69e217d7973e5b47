using UnityEngine;
using Menus;

namespace Boot
{
    public static partial class MenusScene
    {
        static void BuildSingleRaceScreens(Transform canvas)
        {
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<SingleRaceChooseEventTypeScreen>(canvas));
            SingleRaceChooseTrackScreen track = SceneBuilder.FillUILeaves(SceneBuilder.Screen<SingleRaceChooseTrackScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Child(track.transform, "trackSelector").gameObject.AddComponent<TrackSelectorWidget>());
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<SingleRaceChooseVehicleScreen>(canvas));
        }
    }
}
