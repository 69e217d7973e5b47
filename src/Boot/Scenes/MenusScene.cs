using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Shared.Inputs;
using Shared.Menus;
using Shared;
using Shared.IO;
using Menus;
using STC2;

namespace Boot
{
    // The menus scene: the game's data objects, the 3D background and the menu canvas, whose MenuManagerUUI runs
    // one screen per MenuScreenType (the front end here, the single race, career and online screens in the
    // other parts of this class).
    public static partial class MenusScene
    {
        public static void Build()
        {
            STC2MusicManager music = BuildDataObjects();
            BuildBackground();

            GameObject canvas = new GameObject("Menus", typeof(Canvas));
            new GameObject("EventSystem", typeof(EventSystem));
            MenuManagerUUI manager = canvas.AddComponent<MenuManagerUUI>();
            manager.saveIconPanel = SceneBuilder.Child(canvas.transform, "saveIconPanel").gameObject.AddComponent<Canvas>();
            manager.saveIconPanel.gameObject.SetActive(false);
            using (UnityPlayer.PrefabScope())
            {
                UUIButtonIconSprites icons = new GameObject("UUIButtonIconSprites").AddComponent<UUIButtonIconSprites>();
                icons.gamepadSprites = BlankSprites((int)GamepadButtonType.RightStick + 1);
                icons.keyboardSprites = BlankSprites((int)GamepadButtonType.RightStick + 1);
                manager.uuiButtonIconSpritesPrefab = icons.gameObject;
            }

            BuildOverlays(manager);
            BuildFrontEndScreens(canvas.transform, music);
            BuildSingleRaceScreens(canvas.transform);
            BuildCareerScreens(canvas.transform);
            BuildOnlineScreens(canvas.transform);
        }

        // What the game reads its data from: the cups, the vehicles, the AI drivers, the tracks and the music
        static STC2MusicManager BuildDataObjects()
        {
            CareerDefinition career = new GameObject("CareerDefinition").AddComponent<CareerDefinition>();
            SceneBuilder.LoadFields(career, SceneBuilder.DataText("Career", "cups.txt"));
            career.eventTypeIcons = BlankTextures((int)RaceType.Count);
            career.eventTypeIconsUpsideDown = BlankTextures((int)RaceType.Count);
            foreach (CareerDefinition.GizmoFaceTextures faces in new[] { career.steelTextures, career.bronzeTextures, career.silverTextures, career.goldTextures })
            {
                faces.albedoOverlay = BlankTextures(1)[0];
                faces.defaultMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            }

            VehicleManager vehicles = new GameObject("VehicleManager").AddComponent<VehicleManager>();
            SceneBuilder.LoadFields(vehicles, SceneBuilder.DataText("Vehicles", "vehicles.txt"));
            VehicleManager.Create();
            vehicles.vehicleClassSprites = BlankSprites(5);
            // The crash slow motion: down to a quarter of the speed at once, back to normal over the last 40% of its time
            vehicles.crashAnimsConfig.slowDownConfig.crashSlowDown = new AnimationCurve(new Keyframe(0.0f, 1.0f), new Keyframe(0.05f, 0.25f), new Keyframe(0.6f, 0.25f), new Keyframe(1.0f, 1.0f));
            // Respawned cars set off at the toy cars' speeds (the default, 200 km/h, is above their top speeds)
            vehicles.respawnInfo.defaultRespawnSpeed = 60.0f;
            vehicles.respawnInfo.minSpeedToRespawnMoving = 20.0f;
            vehicles.visualParams.playersNameFont = new Font { material = new Material(Shader.Find("GUI/Text Shader")) };
            foreach (VehicleInfo vehicle in vehicles.vehicles)
            {
                vehicle.prefab = CarPrefab.Build(vehicle);
                vehicle.menuPrefab = CarPrefab.BuildMenuCar(vehicle);
            }
            vehicles.dummyCarPrefab = CarPrefab.BuildDummy();
            using (UnityPlayer.PrefabScope())
            {
                foreach (FieldInfo field in typeof(PowerUpPrefabs).GetFields())
                {
                    field.SetValue(vehicles.powerUpPrefabs, new GameObject(field.Name));
                }
            }
            BuildPowerUpPrefabs(vehicles.powerUpPrefabs);

            AIPlayersDefinition aiPlayers = new GameObject("AIPlayersDefinition").AddComponent<AIPlayersDefinition>();
            SceneBuilder.LoadFields(aiPlayers, SceneBuilder.DataText("Vehicles", "aiplayers.txt"));

            LevelManager levels = new GameObject("LevelManager").AddComponent<LevelManager>();
            levels.tracksFile = SceneBuilder.DataText("Tracks", "tracks.txt");

            STC2MusicManager music = new GameObject("STC2MusicManager").AddComponent<STC2MusicManager>();
            SceneBuilder.LoadFields(music, SceneBuilder.DataText("Music", "playlists.txt"));
            music.menuMusic.clip = BlankClip(music.menuMusic.title);
            foreach (STC2MusicManager.PlayingList playlist in music.playingLists)
            {
                playlist.songs.ForEach(song => song.clip = BlankClip(song.title));
            }

            new GameObject("GenericUserManager", typeof(GenericUserManager));
            return music;
        }

        // The power-ups' prefabs (MenusScene.PowerUps.cs), in place of the blank ones
        static partial void BuildPowerUpPrefabs(PowerUpPrefabs prefabs);

        // Blank placeholders for the art
        static Texture2D[] BlankTextures(int count)
        {
            Texture2D[] textures = new Texture2D[count];
            for (int i = 0; i < count; i++)
            {
                textures[i] = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            }
            return textures;
        }

        static Sprite[] BlankSprites(int count)
        {
            return System.Array.ConvertAll(BlankTextures(count), texture => Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)));
        }

        static AudioClip BlankClip(string name)
        {
            return AudioClip.Create(name, 44100 * 180, 2, 44100, false);
        }

        // The 3D room behind the menus: the camera and its positions, the cars on show and the cup gizmos
        static void BuildBackground()
        {
            MenuBackground background = new GameObject("MenuBackground").AddComponent<MenuBackground>();
            SceneBuilder.FillUILeaves(background);
            background.menuCamera = SceneBuilder.Child(background.transform, "menuCamera").gameObject.AddComponent<Camera>();
            background.careerGarageConfigCarCamPos = new[] { SceneBuilder.Child(background.transform, "careerGarageConfigCarCamPos") };
            background.careerContinueCupEventPositions = new Transform[CareerDefinition.NumEventsPerCup];
            for (int i = 0; i < background.careerContinueCupEventPositions.Length; i++)
            {
                background.careerContinueCupEventPositions[i] = SceneBuilder.Child(background.transform, "careerContinueCupEvent" + i);
            }
            for (int i = 0; i < background.singleRacePlayerCarPositions.Length; i++)
            {
                background.singleRacePlayerCarPositions[i] = SceneBuilder.Child(background.transform, "singleRacePlayerCar" + i);
            }

            Transform shelf = SceneBuilder.Child(background.transform, "cupGizmos");
            background.cupGizmos = new CupGizmo[12];
            for (int i = 0; i < background.cupGizmos.Length; i++)
            {
                background.cupGizmos[i] = SceneBuilder.Child(shelf, "cupGizmo" + i).gameObject.AddComponent<CupGizmo>();
                background.cupGizmos[i].dropVFX = new GameObject("dropVFX");
            }
            BuildBackgroundExtras(background);
        }

        // The camera's drift at each of its positions and the cars' name plaques (MenusScene.Extras.cs)
        static partial void BuildBackgroundExtras(MenuBackground background);

        // The overlays above the screens: money and stars, the career tutorials and the unlock notifications
        static void BuildOverlays(MenuManagerUUI manager)
        {
            CareerInfoOverlay info = SceneBuilder.FillUILeaves(SceneBuilder.Child(manager.transform, "careerInfoOverlay").gameObject.AddComponent<CareerInfoOverlay>());
            info.gameObject.SetActive(false);
            manager.careerInfoOverlay = info;

            CareerTutorialOverlay tutorials = SceneBuilder.Child(manager.transform, "careerTutorialOverlay").gameObject.AddComponent<CareerTutorialOverlay>();
            tutorials.welcomeMessage = TutorialMessage(tutorials, "welcomeMessage", "CAREER_TUTORIAL_WELCOME");
            tutorials.buyCarTutorialMessage = TutorialMessage(tutorials, "buyCarTutorialMessage", "CAREER_TUTORIAL_BUY_CAR");
            tutorials.buyUpgradesTutorialMessage = TutorialMessage(tutorials, "buyUpgradesTutorialMessage", "CAREER_TUTORIAL_BUY_UPGRADES");
            tutorials.selectCupTutorialMessage = TutorialMessage(tutorials, "selectCupTutorialMessage", "CAREER_TUTORIAL_SELECT_CUP");
            tutorials.continueCupTutorialMessage = TutorialMessage(tutorials, "continueCupTutorialMessage", "CAREER_TUTORIAL_CONTINUE_CUP");
            tutorials.configCarTutorialMessage = TutorialMessage(tutorials, "configCarTutorialMessage", "CAREER_TUTORIAL_CONFIG_CAR");
            SceneBuilder.Button(tutorials.transform, "okButton", "OK", tutorials.OnExitOverlay);
            tutorials.gameObject.SetActive(false);

            UnlockNotificationOverlay unlocks = SceneBuilder.Child(manager.transform, "unlockNotificationOverlay").gameObject.AddComponent<UnlockNotificationOverlay>();
            unlocks.notificationPanel = SceneBuilder.Child(unlocks.transform, "notificationPanel");
            unlocks.notificationLabel = SceneBuilder.Label(unlocks.notificationPanel, "notificationLabel");
            unlocks.notificationPanel.gameObject.SetActive(false);
        }

        static GameObject TutorialMessage(CareerTutorialOverlay overlay, string name, string locId)
        {
            GameObject message = SceneBuilder.Label(overlay.transform, name, locId).gameObject;
            message.SetActive(false);
            return message;
        }

        static void BuildFrontEndScreens(Transform canvas, STC2MusicManager music)
        {
            SceneBuilder.Label(SceneBuilder.FillUILeaves(SceneBuilder.Screen<InitialScreen>(canvas)).transform, "pressStartLabel", "PRESS_START");

            MainMenuScreen main = SceneBuilder.Screen<MainMenuScreen>(canvas);
            main.careerModeButton = SceneBuilder.Button(main.transform, "careerModeButton", "CAREER", main.OnGoToCareerMode);
            main.singleRaceButton = SceneBuilder.Button(main.transform, "singleRaceButton", "SINGLE_RACE", main.OnSingleRace);
            main.onlineButton = SceneBuilder.Button(main.transform, "onlineButton", "ONLINE", main.OnOnlineRace);
            Button options = SceneBuilder.Button(main.transform, "optionsButton", "OPTIONS", main.OnGoToOptions);
            Button extras = SceneBuilder.Button(main.transform, "extrasButton", "EXTRAS", main.OnGoToExtras);
            main.exitButton = SceneBuilder.Button(main.transform, "exitButton", "EXIT", main.OnExitGame);
            main.iterativeWidgets = Widgets(main.careerModeButton, main.singleRaceButton, main.onlineButton, options, extras, main.exitButton);

            ConfirmExitScreen exit = SceneBuilder.Screen<ConfirmExitScreen>(canvas);
            SceneBuilder.Label(exit.transform, "question", "CONFIRM_EXIT");
            exit.iterativeWidgets = Widgets(SceneBuilder.Button(exit.transform, "yesButton", "YES", exit.OnExitGame),
                                            SceneBuilder.Button(exit.transform, "noButton", "NO", exit.OnGoBackToMenu));

            BuildOptionsScreen(canvas);

            ExtrasScreen extrasScreen = SceneBuilder.Screen<ExtrasScreen>(canvas);
            extrasScreen.iterativeWidgets = Widgets(SceneBuilder.Button(extrasScreen.transform, "creditsButton", "CREDITS", extrasScreen.OnGoToCredits),
                                                    SceneBuilder.Button(extrasScreen.transform, "musicButton", "MUSIC", extrasScreen.OnGoToMusicConfig),
                                                    SceneBuilder.Button(extrasScreen.transform, "helpButton", "HELP", extrasScreen.OnGoToHelp),
                                                    SceneBuilder.Button(extrasScreen.transform, "resetProgressButton", "RESET_PROGRESS", extrasScreen.OnResetProgress),
                                                    SceneBuilder.Button(extrasScreen.transform, "backButton", "BACK", extrasScreen.GoBackToMenu));

            CreditsScreen credits = SceneBuilder.FillUILeaves(SceneBuilder.Screen<CreditsScreen>(canvas));
            using (UnityPlayer.PrefabScope())
            {
                CreditsLineWidget line = new GameObject("CreditLine").AddComponent<CreditsLineWidget>();
                line.label = line.gameObject.AddComponent<TextMeshProUGUI>();
                credits.creditsLinePrefab = line.gameObject;
            }

            HelpScreen help = SceneBuilder.FillUILeaves(SceneBuilder.Screen<HelpScreen>(canvas));
            help.videos = new HelpScreen.VideoInfo[help.numHelpSubscreens];
            help.buttonTips = new GameObject[help.numHelpSubscreens];
            for (int i = 0; i < help.numHelpSubscreens; i++)
            {
                help.videos[i] = new HelpScreen.VideoInfo { images = BlankTextures(4), frameRate = 8.0f };
                help.buttonTips[i] = SceneBuilder.Label(help.transform, "buttonTip" + i, "HELP_TIP_" + i).gameObject;
            }
            help.changeSubscreenButton.onClick.AddListener(help.ChangeSubScreen);
            help.backButton.onClick.AddListener(help.GoBackToExtras);

            ConfirmResetProgressScreen reset = SceneBuilder.Screen<ConfirmResetProgressScreen>(canvas);
            SceneBuilder.Label(reset.transform, "question", "CONFIRM_RESET_PROGRESS");
            reset.confirmButton = SceneBuilder.Button(reset.transform, "confirmButton", "YES", reset.OnResetProgress);
            reset.cancelButton = SceneBuilder.Button(reset.transform, "cancelButton", "NO", reset.OnGoBackToMenu);

            MusicConfigPlaylistsScreen playlists = SceneBuilder.Screen<MusicConfigPlaylistsScreen>(canvas);
            playlists.backButton = SceneBuilder.KeyButton(playlists.transform, "backButton", GamepadButtonType.B, "BACK", playlists.OnGoBackToExtras);
            playlists.configButton = SceneBuilder.KeyButton(playlists.transform, "configButton", GamepadButtonType.A, "CONFIGURE", playlists.OnConfigPlaylistSongs);
            playlists.enableDisableButton = SceneBuilder.KeyButton(playlists.transform, "enableDisableButton", GamepadButtonType.Y, null, playlists.OnEnableDisablePlaylist);
            playlists.playlistButtons = new UIPlaylistButton[music.playingLists.Length];
            for (int i = 0; i < playlists.playlistButtons.Length; i++)
            {
                UIPlaylistButton button = SceneBuilder.Child(playlists.transform, "playlist" + i).gameObject.AddComponent<UIPlaylistButton>();
                button.playlistIndex = i;
                button.label = SceneBuilder.Label(button.transform, "label", music.playingLists[i].nonLocName);
                button.background = SceneBuilder.Child(button.transform, "background").gameObject.AddComponent<Image>();
                button.background.material = new Material(Shader.Find("UI/Desaturate"));
                playlists.playlistButtons[i] = button;
            }

            MusicConfigSongsScreen songs = SceneBuilder.Screen<MusicConfigSongsScreen>(canvas);
            songs.backButton = SceneBuilder.KeyButton(songs.transform, "backButton", GamepadButtonType.B, "BACK", songs.OnGoBackToPlaylists);
            songs.playButton = SceneBuilder.KeyButton(songs.transform, "playButton", GamepadButtonType.A, "PLAY", songs.OnPlayCurrentSong);
            songs.enableDisableButton = SceneBuilder.KeyButton(songs.transform, "enableDisableButton", GamepadButtonType.X, null, songs.OnEnableDisableSong);
            songs.makeFavouriteButton = SceneBuilder.KeyButton(songs.transform, "makeFavouriteButton", GamepadButtonType.Y, null, songs.OnMakeSongFavourite);
            SceneBuilder.FillUILeaves(songs);
            songs.prevButton.onClick.AddListener(songs.OnSelectPrevSong);
            songs.nextButton.onClick.AddListener(songs.OnSelectNextSong);
            songs.playlistBg.material = new Material(Shader.Find("UI/Desaturate"));
            songs.playlistsSprites = BlankSprites(music.playingLists.Length);

            AskHelpFirstTimeScreen askHelp = SceneBuilder.Screen<AskHelpFirstTimeScreen>(canvas);
            SceneBuilder.Label(askHelp.transform, "question", "ASK_HELP_FIRST_TIME");
            askHelp.yesButton = SceneBuilder.Button(askHelp.transform, "yesButton", "YES", askHelp.OnGoToHelpScreen);
            askHelp.noButton = SceneBuilder.Button(askHelp.transform, "noButton", "NO", askHelp.OnGoBackToMainMenu);
        }

        // Options: the gameplay page (volumes, language) and the graphics page (resolution, fullscreen, effects)
        static void BuildOptionsScreen(Transform canvas)
        {
            OptionsScreen options = SceneBuilder.Screen<OptionsScreen>(canvas);
            options.subscreenLabel = SceneBuilder.Label(options.transform, "subscreenLabel");
            options.applyButton = SceneBuilder.Button(options.transform, "applyButton", "APPLY", options.OnApplyChanges);
            options.prevSubscreenButton = SceneBuilder.KeyButton(options.transform, "prevSubscreenButton", GamepadButtonType.L1, null, options.OnPrevSubScreen);
            options.nextSubscreenButton = SceneBuilder.KeyButton(options.transform, "nextSubscreenButton", GamepadButtonType.R1, null, options.OnNextSubScreen);

            OptionsSubScreen gameplay = OptionsPage(options, "gameplayOptions", "GAMEPLAY", 3);
            options.gameplayOptions = gameplay;
            options.sfxSlider = OptionsSlider(gameplay, "sfxSlider", "SFX_VOLUME", 0);
            options.sfxSlider.onValueChanged.AddListener(value => options.OnSFXVolumeChanged());
            options.musicSlider = OptionsSlider(gameplay, "musicSlider", "MUSIC_VOLUME", 1);
            options.musicSlider.onValueChanged.AddListener(value => options.OnMusicVolumeChanged());
            Button language = SceneBuilder.Button(gameplay.transform, "languageButton", null, options.OnLanguageChange);
            options.languageButtonLabel = language.GetComponent<TextMeshProUGUI>();
            OptionsRow(gameplay, 2, language, "LANGUAGE");

            OptionsSubScreen graphics = OptionsPage(options, "graphicsOptions", "GRAPHICS", 4);
            options.graphicsOptions = graphics;
            options.resolutionButton = SceneBuilder.Button(graphics.transform, "resolutionButton", null, options.OnResolutionClick);
            options.resolutionButtonLabel = options.resolutionButton.GetComponent<TextMeshProUGUI>();
            OptionsRow(graphics, 0, options.resolutionButton, "RESOLUTION");
            options.fullscreenCheckbox = OptionsToggle(graphics, "fullscreenCheckbox", "FULLSCREEN", 1, options.OnWindowed);
            options.motionBlurCheckbox = OptionsToggle(graphics, "motionBlurCheckbox", "MOTION_BLUR", 2, options.OnEnableMotionBlur);
            options.ambientOcclusionCheckbox = OptionsToggle(graphics, "ambientOcclusionCheckbox", "AMBIENT_OCCLUSION", 3, options.OnEnableAmbientOcclusion);
        }

        static OptionsSubScreen OptionsPage(OptionsScreen options, string name, string titleId, int rows)
        {
            OptionsSubScreen page = SceneBuilder.Child(options.transform, name).gameObject.AddComponent<OptionsSubScreen>();
            page.nonLocTitle = titleId;
            page.iterativeWidgets = new GameObject[rows];
            page.labels = new TextMeshProUGUI[rows];
            return page;
        }

        // One row of an options page: its widget, focused with up/down, and the widget's label
        static void OptionsRow(OptionsSubScreen page, int row, Component widget, string locId)
        {
            page.iterativeWidgets[row] = widget.gameObject;
            page.labels[row] = SceneBuilder.Label(widget.transform, "label", locId);
        }

        static Slider OptionsSlider(OptionsSubScreen page, string name, string locId, int row)
        {
            Slider slider = SceneBuilder.Child(page.transform, name).gameObject.AddComponent<Slider>();
            OptionsRow(page, row, slider, locId);
            return slider;
        }

        static Toggle OptionsToggle(OptionsSubScreen page, string name, string locId, int row, UnityAction onChanged)
        {
            Toggle toggle = SceneBuilder.Child(page.transform, name).gameObject.AddComponent<Toggle>();
            toggle.onValueChanged.AddListener(isOn => onChanged());
            OptionsRow(page, row, toggle, locId);
            return toggle;
        }

        static GameObject[] Widgets(params Component[] widgets)
        {
            return System.Array.ConvertAll(widgets, widget => widget.gameObject);
        }
    }
}
