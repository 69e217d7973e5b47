using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Shared.Inputs;
using Shared.Menus;
using Menus;

namespace Boot
{
    public static partial class MenusScene
    {
        static void BuildSingleRaceScreens(Transform canvas)
        {
            // Event type: one tile per race type on a list that scrolls with the selection
            SingleRaceChooseEventTypeScreen eventType = SceneBuilder.Screen<SingleRaceChooseEventTypeScreen>(canvas);
            eventType.backButton = SceneBuilder.KeyButton(eventType.transform, "backButton", GamepadButtonType.B, "BACK", eventType.OnGoBackToMenu);
            eventType.nextButton = SceneBuilder.KeyButton(eventType.transform, "nextButton", GamepadButtonType.A, "NEXT", eventType.OnGoToTrackSelection);
            SceneBuilder.FillUILeaves(eventType);
            eventType.eventButtons = new UIEventTypeButton[(int)RaceType.Count];
            for (int i = 0; i < eventType.eventButtons.Length; i++)
            {
                UIEventTypeButton tile = SceneBuilder.Child(eventType.background, "eventButton" + i).gameObject.AddComponent<UIEventTypeButton>();
                tile.eventType = (RaceType)i;
                tile.label = SceneBuilder.Label(tile.transform, "label", tile.eventType.ToString().ToUpper());
                tile.background = SceneBuilder.Child(tile.transform, "background").gameObject.AddComponent<Image>();
                tile.background.material = new Material(Shader.Find("UI/Default"));
                eventType.eventButtons[i] = tile;
            }

            // Track, laps and difficulty
            SingleRaceChooseTrackScreen track = SceneBuilder.Screen<SingleRaceChooseTrackScreen>(canvas);
            track.backButton = SceneBuilder.KeyButton(track.transform, "backButton", GamepadButtonType.B, "BACK", track.OnGoBackToMenu);
            track.nextButton = SceneBuilder.KeyButton(track.transform, "nextButton", GamepadButtonType.A, "NEXT", track.OnGoToCarSelection);
            track.numLapsButton = SceneBuilder.KeyButton(track.transform, "numLapsButton", GamepadButtonType.Y, null, track.OnChangeNumLaps);
            track.difficultyButton = SceneBuilder.KeyButton(track.transform, "difficultyButton", GamepadButtonType.X, null, track.OnChangeDifficulty);
            TrackSelectorWidget selector = SceneBuilder.FillUILeaves(SceneBuilder.Child(track.transform, "trackSelector").gameObject.AddComponent<TrackSelectorWidget>());
            selector.prevButton.onClick.AddListener(selector.OnSelectPrevTrack);
            selector.nextButton.onClick.AddListener(selector.OnSelectNextTrack);

            // Vehicle: player 1's chooser, and player 2's when a second player joins
            SingleRaceChooseVehicleScreen vehicle = SceneBuilder.Screen<SingleRaceChooseVehicleScreen>(canvas);
            vehicle.backButton = SceneBuilder.KeyButton(vehicle.transform, "backButton", GamepadButtonType.B, "BACK", vehicle.OnGoBack);
            vehicle.playButton = SceneBuilder.KeyButton(vehicle.transform, "playButton", GamepadButtonType.Start, "PLAY", vehicle.OnPlayGame);
            vehicle.player1VehicleWidget = VehicleSelection(vehicle.transform, 0);
            vehicle.player2VehicleWidget = VehicleSelection(vehicle.transform, 1);
            SceneBuilder.FillUILeaves(vehicle);
            vehicle.player2JoinMsg.locId = "PRESS_TO_JOIN";
            vehicle.player2JoinMsg.button = GamepadButtonType.Start;
        }

        static VehicleSelectionWidget VehicleSelection(Transform screen, int playerIndex)
        {
            VehicleSelectionWidget widget = SceneBuilder.Child(screen, "player" + (playerIndex + 1) + "VehicleWidget").gameObject.AddComponent<VehicleSelectionWidget>();
            widget.playerIndex = playerIndex;
            widget.paintjobButton = SceneBuilder.KeyButton(widget.transform, "paintjobButton", GamepadButtonType.X, "CHANGE_PAINTJOB", widget.OnChooseNextUnlockedPaintjob);
            widget.hideStatsButton = SceneBuilder.KeyButton(widget.transform, "hideStatsButton", GamepadButtonType.Y, null, widget.OnShowHideStats);
            widget.hideStatsButtonLabel = widget.hideStatsButton.GetComponent<TextMeshProUGUI>();
            widget.hideStatsButtonLabel.text = LocalizationManager.Get("HIDE_STATS");
            widget.statsWidget = SceneBuilder.Child(widget.transform, "statsWidget").gameObject.AddComponent<VehicleStatsWidget>();
            string[] stats = { "topSpeed", "acceleration", "handling", "strength", "boost" };
            widget.statsWidget.progressBars = new Slider[stats.Length];
            for (int i = 0; i < stats.Length; i++)
            {
                widget.statsWidget.progressBars[i] = SceneBuilder.Child(widget.statsWidget.transform, stats[i]).gameObject.AddComponent<Slider>();
            }
            SceneBuilder.FillUILeaves(widget);
            widget.leftButton.onClick.AddListener(widget.OnPrevVehicle);
            widget.rightButton.onClick.AddListener(widget.OnNextVehicle);
            return widget;
        }
    }
}
