using UnityEngine;
using Menus;

namespace Boot
{
    public static partial class TrackScene
    {
        // The in-game UI: the one- and two-player HUDs (in that order: the manager finds the first HUD) and the
        // in-game screens
        static void BuildInGameUI()
        {
            GameObject canvas = new GameObject("InGameUI", typeof(Canvas));
            canvas.AddComponent<InGameUIManagerUUI>();
            HUD(SceneBuilder.Screen<HUD>(canvas.transform));
            HUD(SceneBuilder.Screen<HUDTwoPlayers>(canvas.transform));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<PauseScreen>(canvas.transform));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<PreRaceScreen>(canvas.transform));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CountdownScreen>(canvas.transform));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<ResultsScreen>(canvas.transform));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<ConfirmExitInGameScreen>(canvas.transform));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerProgressScreen>(canvas.transform));
        }

        static void HUD(HUD hud)
        {
            hud.player1HUD = Widget<PlayerHUD>(hud.transform, "player1HUD");
            if (hud is HUDTwoPlayers hud2)
            {
                hud2.player2HUD = Widget<PlayerHUD>(hud.transform, "player2HUD");
            }
            hud.eliminationInfo = Widget<EliminationInfoWidget>(hud.transform, "eliminationInfo");
            hud.timeLeftToFinishRaceWidget = Widget<TimeLeftToFinishRaceWidget>(hud.transform, "timeLeftToFinishRaceWidget");
            hud.minimap = Widget<MiniMapWidget>(hud.transform, "minimap");
            SceneBuilder.FillUILeaves(hud);
            hud.gameObject.SetActive(false);
        }

        static T Widget<T>(Transform parent, string name) where T : Component
        {
            return SceneBuilder.FillUILeaves(SceneBuilder.Child(parent, name).gameObject.AddComponent<T>());
        }
    }
}
