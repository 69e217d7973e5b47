/*
 * Drives the front-end menus. Init creates or finds the shared managers (game setup, network, task
 * manager, music, final composition) and hooks network and save-icon events. SelectStartingScreen
 * then picks the first screen from how the last race ended and the game type. Each DoUpdate first
 * handles requests in GameSetupInfo to return to the initial screen, then polls for a pending
 * online invite and accepts it once the current screen allows it. Connection loss and network
 * errors show an online error screen only while an online menu is current, and career unlocks are
 * passed to the notification overlay as three flags.
 */
using UnityEngine;
using Shared;
using Shared.Menus;
using Shared.Networking;
using Shared.MultiThread;
using Shared.IO;

namespace Menus
{
    public class MenuManagerUUI : BaseMenuManager<MenuScreenType>
    {
        public override int NumScreens => (int)MenuScreenType.Count;

        public override MenuScreenType InvalidScreen => MenuScreenType.Invalid;

        // Save Icon
        public Canvas saveIconPanel;

        // Career Info Overlay
        public CareerInfoOverlay careerInfoOverlay;

        // Privates
        private MenuBackground menuBg;

        STC2MusicManager musicMgr;

        UnlockNotificationOverlay unlockNotificationsOverlay = null;

        private CareerTutorialOverlay careerTutorialOverlay = null;

        // UUI Button Icons
        public GameObject uuiButtonIconSpritesPrefab = null;

        // Publics
        public MenuBackground MenuBg => menuBg;

        public MenuScreenType NextScreen => nextScreen.Type;

        public CareerTutorialOverlay CareerTutorialOverlay => careerTutorialOverlay;

        private void Awake()
        {
            ObjectTracker.RegisterObject<MenuManagerUUI>(this);
        }

        private void OnDestroy()
        {
            // Unhooks the network and save-icon handlers added in Init, so those objects stop
            // calling into this destroyed manager.
            ObjectTracker.UnregisterObject<MenuManagerUUI>(this);

            var networkMgr = NetworkManager.Instance;
            if (networkMgr != null)
            {
                networkMgr.ConnectionLost -= OnConnectionLost;
                networkMgr.ErrorInLobbyOrNetworkManager -= OnErrorInNetworkManager;
            }

            var saveSystem = SaveSystem.Instance;
            if (saveSystem != null)
            {
                saveSystem.ShowHideSaveIconEvent -= OnShowHideSaveIcon;
            }
        }

        public override void Init()
        {
            // Created first because later steps in Init read GameSetupInfo.Instance.
            var gameSetupInfo = GameSetupInfo.Create();

            // Spawn button icon sprites
            if (UUIButtonIconSprites.Instance == null && uuiButtonIconSpritesPrefab != null)
            {
                var inst = Instantiate(uuiButtonIconSpritesPrefab);
                var sprites = UUIButtonIconSprites.Instance;
            }

            // Spawn network manager
            NetworkManager.Create();

            // Spawn multithread manager
            MultithreadTaskManager.Create();

            // Grab stuff from the scene
            menuBg = UnityEngine.Object.FindObjectOfType<MenuBackground>();

            // Grab components we use
            unlockNotificationsOverlay = GetComponentInChildren<UnlockNotificationOverlay>(true);

            // Get the career tutorial overlay
            careerTutorialOverlay = GetComponentInChildren<CareerTutorialOverlay>(true);

            base.Init();

            var asianFontMgr = AsianFontManager.Instance;
            if (asianFontMgr != null)
            {
                asianFontMgr.UpdateAllTexts();
            }

            gameSetupInfo.ConsumeCommandLineArguments();

            // Check if we need to unlock an achievement
            if (GameSetupInfo.Instance.results.exitReason == RaceResults.GameFinishReason.EventFinished && 
                GameSetupInfo.Instance.gameType == GameType.Career)
            {
                // Only a career event that finished normally triggers the career race achievement
                // check here.
                GameSetupInfo.Instance.UserInfo.AchievementsMgr.CheckCareerRaceRelatedAchievement();
            }

            // Reuses an existing music manager and creates one only when none exists.
            musicMgr = STC2MusicManager.Instance;
            if (musicMgr == null)
            {
                musicMgr = STC2MusicManager.Create();
            }

            // Menu music and unlock notifications are both skipped while the initial screen is
            // current.
            if (CurrScreenType != MenuScreenType.InitialScreen)
            {
                PlayMenuSong();
            }

            if (CurrScreenType != MenuScreenType.InitialScreen)
            {
                CheckForUnlocks();
            }

            var networkManager = NetworkManager.Instance;
            if (networkManager != null)
            {
                // Subscribed only if NetworkManager.Instance exists after the Create call above.
                networkManager.ConnectionLost += OnConnectionLost;
                networkManager.ErrorInLobbyOrNetworkManager += OnErrorInNetworkManager;
            }

            // Start at normal motion blur intensity
            var compositionMgr = FinalCompositionManager.Create();
            // Motion blur is reset to 1 each time the menus initialize.
            compositionMgr.MotionBlurIntensity = 1.0f;

            var saveSystem = UnityEngine.Object.FindObjectOfType<SaveSystem>();
            if (saveSystem != null)
            {
                saveSystem.ShowHideSaveIconEvent += OnShowHideSaveIcon;
            }

            // Run Garbage Collection here, since some stuff just got created
            System.GC.Collect();
        }

        protected override void SelectStartingScreen()
        {
            var game = GameSetupInfo.Instance;

            // An Invalid exit reason goes to the initial screen and an accepted invite goes to the
            // online main menu. Any other reason picks by game type, and unknown game types also
            // fall back to the initial screen.
            MenuScreenType nextScreen;
            switch (game.results.exitReason)
            {
                case RaceResults.GameFinishReason.Invalid:
                    nextScreen = MenuScreenType.InitialScreen;
                    break;
                case RaceResults.GameFinishReason.AcceptedInvite:
                    nextScreen = MenuScreenType.OnlineMainMenu;
                    break;
                default:
                    switch (game.gameType)
                    {
                        case GameType.Career:
                            {
                                // A negative cupIndex always leads to the career main menu. With
                                // cupIndex 0 and currentEvent at or past NumEventsPerCup, the cup
                                // counts as finished.
                                var cup = (game.UserInfo as UserInfo).careerInfo.currentCup;

                                // Go to cup progress screen if we have completed all events in the cup
                                if (cup.cupIndex >= 0 && cup.currentEvent >= STC2.CareerDefinition.NumEventsPerCup)
                                {
                                    nextScreen = MenuScreenType.CareerCupFinishedScreen;
                                }
                                else
                                {
                                    nextScreen = MenuScreenType.CareerMainMenuScreen;
                                }
                                break;
                            }

                        case GameType.SingleRace:
                            {
                                nextScreen = MenuScreenType.MainMenu;
                                break;
                            }

                        case GameType.Online:
                            {
                                // Online games return to the main menu unless NetworkManager still
                                // holds a valid lobby, in which case the player lands back in that
                                // lobby.
                                nextScreen = MenuScreenType.MainMenu;
                                var networkManager = NetworkManager.Instance;
                                if (networkManager != null)
                                {
                                    if (networkManager.Lobby != null && networkManager.Lobby.IsValid)
                                    {
                                        nextScreen = MenuScreenType.OnlineInLobbyScreen;
                                    }
                                }
                                break;
                            }

                        default:
                            {
                                nextScreen = MenuScreenType.InitialScreen;
                                break;
                            }
                    }
                    break;
            }

            ChangeScreen(nextScreen);
        }

        protected override void DoUpdate(float dt)
        {
            var gameSetupInfo = GameSetupInfo.Instance;
            var networkManager = NetworkManager.Instance;

            // There are three exclusive cases. A pending return to the initial screen, unless a
            // sign-out screen is also pending, clears both initial-screen flags and switches
            // screens if needed. A pending sign-out only clears its flags. Otherwise the
            // return-to-menus flag is cleared and any stored invite is processed.
            if (gameSetupInfo.wantsToGoBackToInitialScreen && !gameSetupInfo.goToUserSignedOutScreen)
            {
                gameSetupInfo.wantsToGoBackToInitialScreen = false;
                gameSetupInfo.goToInitialScreen = false;
                // Skipping the change when already on the initial screen avoids reactivating it.
                if (CurrScreenType != MenuScreenType.InitialScreen)
                {
                    ChangeScreen(MenuScreenType.InitialScreen);
                }
            }
            else if (gameSetupInfo.goToUserSignedOutScreen)
            {
                gameSetupInfo.wantsToGoBackToInitialScreen = false;
                gameSetupInfo.goToUserSignedOutScreen = false;
            }
            else
            {
                gameSetupInfo.wantsToGoBackToMenus = false;

                // Invites are ignored on the initial screen. LastInvite is not cleared here, so
                // while one remains, AcceptOnlineInvite is called again on each update.
                if (networkManager != null && 
                    networkManager.LastInvite != null &&
                    CurrScreenType != MenuScreenType.InitialScreen)
                {
                    AcceptOnlineInvite();
                }               
            }

            base.DoUpdate(dt);
        }

        public void PlayMenuSong()
        {
            if (musicMgr != null)
            {
                musicMgr.PlayMenuTheme();
            }
        }

        // Called from the garage scene
        public void GoToGame()
        {  
            var gameSetupInfo = GameSetupInfo.Instance;
            gameSetupInfo.LoadNextLevel();
        }

        public void AcceptOnlineInvite()
        {
            var networkManager = NetworkManager.Instance;

            // From a lobby screen that is active or fading in, this only switches to the online
            // main menu without accepting, so a later update can accept once that screen is up.
            if (currScreen.Type == MenuScreenType.OnlineInLobbyScreen)
            {
                if (currScreen.FadingState == ScreenFadeState.FadingIn || 
                    currScreen.FadingState == ScreenFadeState.Active)
                {
                    Logger.Log(LogChannels.Menus, "Exiting the in-lobby screen because we received an invitation");
                    ChangeScreen(MenuScreenType.OnlineMainMenu);
                }
            }
            else if (currScreen.Type != MenuScreenType.OnlineMainMenu || 
                     (currScreen.FadingState != ScreenFadeState.Deactivated &&
                      currScreen.FadingState != ScreenFadeState.FadingIn))
            {
                // Reached from any other screen, and from the online main menu only once it is
                // active or fading out. While the online main menu is deactivated or still fading
                // in, nothing happens on this update.
                Logger.LogFormat(LogChannels.Menus, "Accepting online invite. Curr Screen = {0}, Fading State = {1}", currScreen.Type, currScreen.FadingState);
                // The game type becomes Online and the lobby screen opens only when
                // AcceptLastInvite reports success.
                if (networkManager.AcceptLastInvite())
                {
                    var gameSetupInfo = GameSetupInfo.Instance;
                    gameSetupInfo.gameType = GameType.Online;

                    ChangeScreen(MenuScreenType.OnlineInLobbyScreen);
                }
            }
        }

        // Called from the car selection screen
        public void CareerModeSelectCar()
        {
            // Select the next vehicle to use
            // Go to the vehicle configuration screen with the selected info
            var vehicleConfigScreen = GetScreen<CareerGarageConfigureCarScreen>(MenuScreenType.CareerGarageConfigureCarScreen);
            // Recording the current screen tells the configure screen which screen opened it.
            vehicleConfigScreen.PreviousScreen = CurrScreenType;

            ChangeScreen(MenuScreenType.CareerGarageConfigureCarScreen);
        }

        public void CheckForUnlocks()
        {
            var gameUserInfo = GameSetupInfo.Instance.UserInfo as UserInfo;
            var careerInfo = gameUserInfo.careerInfo;
            var unlocksInfo = careerInfo.unlocksInfo;

            careerInfo.CalculatePoints();

            unlocksInfo.CheckUnlocks(out bool showUnlockedCup, out bool showUnlockedVehicle, out bool showUnlockedPaintjob, false);

            // Check and show unlock notifications
            if (unlockNotificationsOverlay != null)
            {
                // The three flags are copied only when Init found the overlay; without it, the
                // unlock check still runs but nothing is shown.
                unlockNotificationsOverlay.ShowCupUnlocked = showUnlockedCup;
                unlockNotificationsOverlay.ShowVehicleUnlocked = showUnlockedVehicle;
                unlockNotificationsOverlay.ShowPaintjobUnlocked = showUnlockedPaintjob;
            }
        }

        public void OnShowHideSaveIcon(bool show)
        {
            saveIconPanel.gameObject.SetActive(show);
        }

        private void OnConnectionLost()
        {
            // Only the four online menu screens react; on any other screen a lost connection is
            // ignored here.
            switch (CurrScreenType)
            {
                case MenuScreenType.OnlineMainMenu:
                case MenuScreenType.OnlineChooseLobbyScreen:
                case MenuScreenType.OnlineCreateLobbyScreen:
                case MenuScreenType.OnlineInLobbyScreen:
                    // Show a message saying we've been disconnected
                    Logger.LogFormat("OnConnectionLost!");

                    OnlineErrorScreen.ShowOnlineError(NetworkManager.Instance.LastError);
                    break;
            }
        }

        private void OnErrorInNetworkManager()
        {
            // Uses the same four-screen filter as OnConnectionLost and shows NetworkManager's last
            // error.
            switch (CurrScreenType)
            {
                case MenuScreenType.OnlineMainMenu:
                case MenuScreenType.OnlineChooseLobbyScreen:
                case MenuScreenType.OnlineCreateLobbyScreen:
                case MenuScreenType.OnlineInLobbyScreen:
                    Logger.LogFormat("OnErrorInNetworkManager!");
                    OnlineErrorScreen.ShowOnlineError(NetworkManager.Instance.LastError);
                    break;
            }
        }
    }
}
