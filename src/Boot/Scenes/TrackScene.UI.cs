using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Shared.Inputs;
using Shared.Menus;
using Menus;
using STC2;

namespace Boot
{
    public static partial class TrackScene
    {
        const int MaxRacers = 8;

        // The in-game UI: the one- and two-player HUDs (in that order: the manager finds the first HUD), the
        // in-game screens and the song notification
        static void BuildInGameUI()
        {
            new GameObject("EventSystem", typeof(EventSystem));
            GameObject canvas = new GameObject("InGameUI", typeof(Canvas));
            InGameUIManagerUUI manager = canvas.AddComponent<InGameUIManagerUUI>();
            using (UnityPlayer.PrefabScope())
            {
                UUIButtonIconSprites icons = new GameObject("UUIButtonIconSprites").AddComponent<UUIButtonIconSprites>();
                icons.gamepadSprites = Pictures("Pad", (int)GamepadButtonType.RightStick + 1, i => (GamepadButtonType)i);
                icons.keyboardSprites = Pictures("Key", (int)GamepadButtonType.RightStick + 1, i => (GamepadButtonType)i);
                manager.uuiButtonIconSpritesPrefab = icons.gameObject;
            }

            HUD(SceneBuilder.Screen<HUD>(canvas.transform));
            HUD(SceneBuilder.Screen<HUDTwoPlayers>(canvas.transform));

            PauseScreen pause = SceneBuilder.Screen<PauseScreen>(canvas.transform);
            SceneBuilder.Label(pause.transform, "title", "PAUSE");
            pause.iterativeWidgets = new[]
            {
                SceneBuilder.Button(pause.transform, "resumeButton", "RESUME", pause.OnResume).gameObject,
                SceneBuilder.Button(pause.transform, "quitButton", "QUIT_RACE", pause.OnGoBackToMenus).gameObject
            };
            pause.keyboardControls = ImageOf(pause.transform, "keyboardControls", "KeyboardControls").gameObject;
            pause.controllerControls = ImageOf(pause.transform, "controllerControls", "ControllerControls").gameObject;

            // The briefing: the event (filled by the screen), the track and, in races run over laps, their number
            PreRaceScreen preRace = SceneBuilder.Screen<PreRaceScreen>(canvas.transform);
            GameSetupInfo setup = GameSetupInfo.Instance;
            SceneBuilder.Label(preRace.transform, "trackName", LevelManager.Instance.GetTrackInfo(setup.levelName).nonLocName);
            RaceType eventType = setup.eventSetup.eventType;
            if (eventType != RaceType.DestructionDerby && eventType != RaceType.Destruction && eventType != RaceType.Elimination)
            {
                SceneBuilder.Label(preRace.transform, "laps").text = string.Format(LocalizationManager.Get("LAPS_NUM_"), setup.GetNumLaps());
            }
            SceneBuilder.FillUILeaves(preRace).pressAToStartLabel.locId = "PRESS_A_TO_START";

            CountdownScreen countdown = SceneBuilder.FillUILeaves(SceneBuilder.Screen<CountdownScreen>(canvas.transform));
            countdown.threeTex = Picture("3");
            countdown.twoTex = Picture("2");
            countdown.oneTex = Picture("1");
            countdown.goTex = Picture("GO");

            // The results: a row a racer (its position written in the scene), the buttons the pad's B, Y and A press
            ResultsScreen results = SceneBuilder.Screen<ResultsScreen>(canvas.transform);
            SceneBuilder.Label(results.transform, "title", "RESULTS");
            results.rows = new ResultsRowWidget[MaxRacers];
            for (int i = 0; i < results.rows.Length; i++)
            {
                results.rows[i] = Widget<ResultsRowWidget>(results.transform, "row" + i);
                results.rows[i].posLabel.text = (i + 1).ToString();
            }
            results.backToMenusButton = SceneBuilder.KeyButton(results.transform, "backToMenusButton", GamepadButtonType.B, "BACK_TO_MENUS", results.OnGoBackToMenus).Button;
            results.restartRaceButton = SceneBuilder.KeyButton(results.transform, "restartRaceButton", GamepadButtonType.Y, "RESTART_RACE", results.OnRestartRace).Button;
            results.nextButton = SceneBuilder.KeyButton(results.transform, "nextButton", GamepadButtonType.A, "NEXT", results.OnGoToCupProgressScreen).Button;
            TimeLeftToGoToMenuWidget timeToMenus = SceneBuilder.Child(results.transform, "timeLeftToGoToMenu").gameObject.AddComponent<TimeLeftToGoToMenuWidget>();
            timeToMenus.infoLabel = SceneBuilder.Label(timeToMenus.transform, "infoLabel", "TIME_LEFT_TO_GO_TO_MENUS");
            SceneBuilder.FillUILeaves(timeToMenus);
            SceneBuilder.FillUILeaves(results);

            ConfirmExitInGameScreen exit = SceneBuilder.Screen<ConfirmExitInGameScreen>(canvas.transform);
            SceneBuilder.Label(exit.transform, "question", "CONFIRM_EXIT_RACE");
            exit.yesButton = SceneBuilder.KeyButton(exit.transform, "yesButton", GamepadButtonType.A, "YES", exit.OnGoBackToMenu);
            exit.noButton = SceneBuilder.KeyButton(exit.transform, "noButton", GamepadButtonType.B, "NO", exit.OnBackToPreviousScreen);

            CareerProgressScreen career = SceneBuilder.Screen<CareerProgressScreen>(canvas.transform);
            SceneBuilder.Label(career.transform, "title", "CUP_STANDINGS");
            career.nameLabels = SceneBuilder.Leaves<TextMeshProUGUI>(career.transform, "nameLabel", CareerDefinition.NumContestantsPerCup);
            career.pointLabels = SceneBuilder.Leaves<TextMeshProUGUI>(career.transform, "pointLabel", CareerDefinition.NumContestantsPerCup);
            SceneBuilder.Label(career.transform, "moneyRewardTitle", "MONEY_EARNED");
            SceneBuilder.Label(career.transform, "userMoneyTitle", "YOUR_MONEY");
            career.backToMenusButton = SceneBuilder.KeyButton(career.transform, "backToMenusButton", GamepadButtonType.B, "BACK_TO_MENUS", career.OnGoBackToMenus);
            career.nextRaceButton = SceneBuilder.KeyButton(career.transform, "nextRaceButton", GamepadButtonType.A, "NEXT_EVENT", career.OnNextCareerRace);
            career.finishButton = SceneBuilder.KeyButton(career.transform, "finishButton", GamepadButtonType.A, "FINISH_CUP", career.OnGoBackToMenus);
            SceneBuilder.FillUILeaves(career);

            Widget<SongInfoNotification>(canvas.transform, "songInfoNotification").gameObject.SetActive(false);
        }

        // A HUD, hidden until the countdown: the sprites of the race positions and of the power-ups (by
        // PowerUpType), each player's HUD, the elimination and time-left infos and the minimap (hidden: its Init
        // shows it when the race has a minimap)
        static void HUD(HUD hud)
        {
            hud.racePosTextures = Pictures("Position", MaxRacers, i => i + 1);
            hud.powerUpTextures = Pictures("PowerUp", (int)PowerUpType.Count, i => (PowerUpType)i);
            hud.player1HUD = PlayerHUD(hud.transform, "player1HUD");
            if (hud is HUDTwoPlayers hud2)
            {
                hud2.player2HUD = PlayerHUD(hud.transform, "player2HUD");
            }
            hud.eliminationInfo = Widget<EliminationInfoWidget>(hud.transform, "eliminationInfo");
            TimeLeftToFinishRaceWidget timeLeft = SceneBuilder.Child(hud.transform, "timeLeftToFinishRaceWidget").gameObject.AddComponent<TimeLeftToFinishRaceWidget>();
            timeLeft.infoLabel = SceneBuilder.Label(timeLeft.transform, "infoLabel", "TIME_LEFT_TO_FINISH_RACE");
            hud.timeLeftToFinishRaceWidget = SceneBuilder.FillUILeaves(timeLeft);
            hud.minimap = Widget<MiniMapWidget>(hud.transform, "minimap");
            hud.minimap.p1Icon = Picture("PlayerIcon");
            hud.minimap.p2Icon = Picture("OtherPlayerIcon");
            hud.minimap.aiIcon = Picture("AIIcon");
            hud.minimap.p1Sprite.sprite = hud.minimap.p1Icon;
            hud.minimap.miniMapBg.gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(256.0f, 256.0f);
            hud.minimap.gameObject.SetActive(false);
            SceneBuilder.FillUILeaves(hud);
            hud.gameObject.SetActive(false);
        }

        // One player's HUD: time, laps, position, lap time and power-up (the power-up's background shows with a
        // power-up), the incoming-missile warning, the wrong-way prompt with the respawn button (hidden: it shows
        // the button's icon as it is enabled) and the hold-to-respawn progress
        static PlayerHUD PlayerHUD(Transform hud, string name)
        {
            PlayerHUD player = SceneBuilder.Child(hud, name).gameObject.AddComponent<PlayerHUD>();

            player.incomingMissileWarning = SceneBuilder.Child(player.transform, "incomingMissileWarning").gameObject.AddComponent<IncomingMissileWarningWidget>();
            Image missileIcon = ImageOf(player.incomingMissileWarning.transform, "icon", "IncomingMissile");
            player.incomingMissileWarning.scalableItems.Add(missileIcon);
            player.incomingMissileWarning.colorAffectedItems.Add(missileIcon);
            SceneBuilder.Label(player.incomingMissileWarning.transform, "label", "INCOMING_MISSILE");

            GameObject wrongWay = SceneBuilder.Child(player.transform, "wrongDirectionMsg").gameObject;
            wrongWay.SetActive(false);
            player.wrongDirectionMsg = wrongWay.AddComponent<ActionButtonLabelWidget>();
            player.wrongDirectionMsg.action = ActionType.Respawn;
            player.wrongDirectionMsg.buttonSprite = SceneBuilder.Child(wrongWay.transform, "buttonSprite").gameObject.AddComponent<Image>();
            SceneBuilder.Label(wrongWay.transform, "label", "WRONG_WAY");

            player.respawnHUDMsg = Widget<RespawnHUDMsg>(player.transform, "respawnHUDMsg");
            SceneBuilder.Label(player.respawnHUDMsg.transform, "label", "HOLD_TO_RESPAWN");

            SceneBuilder.FillUILeaves(player).powerUpTextureBackground.gameObject.SetActive(false);
            return player;
        }

        // The track's minimap for RaceManager.minimap: a blank picture whose name holds what MiniMapWidget reads,
        // "Minimap.<scene>.<centre x>.<centre z>.<rotation in degrees>.<half size in metres>", around the centre
        // line with a road's width to spare
        static Sprite Minimap(TrackInfo track)
        {
            Bounds bounds = new Bounds(track.layout[0], Vector3.zero);
            foreach (Vector3 point in track.layout)
            {
                bounds.Encapsulate(point);
            }
            int size = Mathf.CeilToInt(Mathf.Max(bounds.extents.x, bounds.extents.z) + RoadWidth);
            return Picture(string.Format("Minimap.{0}.{1}.{2}.0.{3}", track.sceneName, Mathf.RoundToInt(bounds.center.x), Mathf.RoundToInt(bounds.center.z), size));
        }

        static T Widget<T>(Transform parent, string name) where T : Component
        {
            return SceneBuilder.FillUILeaves(SceneBuilder.Child(parent, name).gameObject.AddComponent<T>());
        }

        // A blank picture standing for the art, named after what it shows
        static Sprite Picture(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        static Sprite[] Pictures(string name, int count, System.Func<int, object> suffix)
        {
            return Enumerable.Range(0, count).Select(i => Picture(name + suffix(i))).ToArray();
        }

        static Image ImageOf(Transform parent, string name, string picture)
        {
            Image image = SceneBuilder.Child(parent, name).gameObject.AddComponent<Image>();
            image.sprite = Picture(picture);
            return image;
        }
    }
}
