/*
 * Runs the in-race UI. It picks the single-player or two-player HUD from the local player count,
 * shows or hides it through HUDVisible, and mirrors the save system's save-icon event onto a
 * canvas. It also routes end-of-race actions such as leaving to the menus, restarting or
 * confirming exit. Init gathers the HUDs, the song notification and the save-system subscription,
 * and must run before HUD, HUDVisible or the activate and deactivate paths are used, because those
 * read the fields it fills. The starting screen is always the pre-race screen.
 */
using UnityEngine;
using Shared;
using Shared.Menus;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Shared.Networking;
using Rewired;
using Shared.Inputs;
using Shared.IO;

namespace Menus
{
    public class InGameUIManagerUUI : BaseMenuManager<InGameScreenType>
    {
        public override int NumScreens => (int)InGameScreenType.Count;

        public override InGameScreenType InvalidScreen => InGameScreenType.Invalid;

        // Save Icon
        public Canvas saveIconPanel;

        // Privates
        
        private bool isLocalMultiplayer = false;
        
        // Huds
        private HUD hud1Player = null;
        private HUDTwoPlayers hud2Players = null;

        // Switching My HUD on and off
        bool hudEnabled = false;
        
        // Song info notification
        private SongInfoNotification songInfoNotification;

        // UUI Button Icons
        public GameObject uuiButtonIconSpritesPrefab = null;
        
        /// <summary>
        /// Returns the two-player HUD, cast to HUD, when Init saw more than one local player;
        /// otherwise it returns the single-player HUD. Both are null before Init.
        /// </summary>
        public HUD HUD => isLocalMultiplayer ? (HUD)hud2Players : (HUD)hud1Player;
        public HUD HUD1Player => hud1Player;
        public HUDTwoPlayers HUD2Players => hud2Players;
        
        public bool HUDVisible
        {
            get
            {
                return hudEnabled;
            }

            set
            {
                // Acts only on a real change, so setting the same value twice never restarts a
                // fade. hudEnabled is seeded in Init from the scene, so the first set compares
                // against what is actually showing.
                if (hudEnabled != value)
                {
                    hudEnabled = value;

                    if (hudEnabled)
                    {
                        ActivateHUD();
                    }
                    else
                    {
                        DeactivateHUD();
                    }
                }
            }
        }

        private void Awake()
        {
            // Registering lets other code find this manager through ObjectTracker; OnDestroy
            // undoes it.
            ObjectTracker.RegisterObject<InGameUIManagerUUI>(this);
        }

        private void OnDestroy()
        {
            // Unsubscribes from the scene SaveSystem that Init subscribed to, so its event stops
            // calling into a destroyed object.
            var saveSystem = UnityEngine.Object.FindObjectOfType<SaveSystem>();
            if (saveSystem != null)
            {
                saveSystem.ShowHideSaveIconEvent -= OnShowHideSaveIcon;
            }

            ObjectTracker.UnregisterObject<InGameUIManagerUUI>(this);
        }

        public override void Init()
        {
            // Init is also called lazily from ShowCurrentSongInfo, so repeat calls return at once.
            if (initialized)
            {
                return;
            }

            // Spawn button icon sprites
            if (UUIButtonIconSprites.Instance == null && uuiButtonIconSpritesPrefab != null)
            {
                var inst = Instantiate(uuiButtonIconSpritesPrefab);
                var sprites = UUIButtonIconSprites.Instance;
            }

            var gameSetupInfo = GameSetupInfo.Instance;
            
            // Decided once here; HUD and ActivateHUD both read it to choose between the two HUDs.
            isLocalMultiplayer = gameSetupInfo.NumLocalPlayers > 1;
            
            // Grab the different HUD components
            hud1Player = GetComponentInChildren<HUD>(true);
            // The true argument includes inactive children, since either HUD can start disabled in
            // the scene.
            hud2Players = GetComponentInChildren<HUDTwoPlayers>(true);

            // The HUD is active already in the scene in the editor, so check that
            hudEnabled = hud1Player.gameObject.activeSelf;

            // Get the song info notification component
            songInfoNotification = GetComponentInChildren<SongInfoNotification>(true);

            var saveSystem = UnityEngine.Object.FindObjectOfType<SaveSystem>();
            if (saveSystem != null)
            {
                saveSystem.ShowHideSaveIconEvent += OnShowHideSaveIcon;
            }

            base.Init();

            var asianFontMgr = AsianFontManager.Instance;
            if (asianFontMgr != null)
            {
                asianFontMgr.UpdateAllTexts();
            }
        }

        protected override void SelectStartingScreen()
        {
            // Make first screen the pre-race screen
            ChangeScreen(InGameScreenType.PreRaceScreen);
        }

        // Called from multithread task manager
        protected override void DoUpdate(float dt)
        {
            base.DoUpdate(dt);
        }

        public void GoToConfirmExitScreen(InGameScreenType currScreen)
        {
            var gameSetupInfo = GameSetupInfo.Instance;

            // Uses the main user's Rewired player and the default input type when the caller does
            // not name a specific player.
            GoToConfirmExitScreen(currScreen, gameSetupInfo.userInfo.RewiredPlayer, gameSetupInfo.DefaultInputType);
        }

        public void GoToConfirmExitScreen(InGameScreenType currScreen, Player player, InputType inputType)
        {
            // PreviousScreen and the inputs are set before ChangeScreen, so they are already in
            // place when the confirm screen activates.
            var confirmExitScreen = GetScreen(InGameScreenType.ConfirmExitScreen) as ConfirmExitInGameScreen;
            confirmExitScreen.PreviousScreen = currScreen;
            confirmExitScreen.SetInputs(player, inputType);

            ChangeScreen(InGameScreenType.ConfirmExitScreen);
        }

        // Called from procedural result screen
        public void GoBackToMenu()
        {
            // Set menus as our next level
            var gameSetupInfo = GameSetupInfo.Instance;
            // Only online games need teardown. The lobby is left only when the race ended through
            // the menus, while the online race controller is shut down on any online exit. Menus
            // are then loaded for every game type.
            if (gameSetupInfo.gameType == GameType.Online)
            {
                if (gameSetupInfo.results.exitReason == RaceResults.GameFinishReason.ExitThroughMenus)
                {
                    var networkMgr = NetworkManager.Instance;
                    if (networkMgr != null)
                    {
                        networkMgr.LeaveCurrentLobby();
                    }
                }

                var raceMgr = ObjectTracker.GetObject<RaceManager>();
                if (raceMgr != null)
                {
                    raceMgr.ShutDownOnlineController();
                }
            }

            gameSetupInfo.LoadMenus();
        }

        public void RestartRace()
        {
            var gameSetupInfo = GameSetupInfo.Instance;
            // Online races cannot be restarted: the call returns without touching the setup,
            // matching the results screen, which hides its restart button online.
            if (gameSetupInfo.gameType == GameType.Online)
            {
                return;
            }

            // The current scene name becomes both levelName and levelToLoad, so LoadNextLevel
            // reloads the same track.
            var levelName = SceneManager.GetActiveScene().name;

            // Re-set the race setup info
            gameSetupInfo.levelName = levelName;
            gameSetupInfo.levelToLoad = gameSetupInfo.levelName;

            // When the game is loaded we will respawn ourselves...
            gameSetupInfo.LoadNextLevel();
        }

        protected void UpdateSpeakerIcons()
        {
        }

        void ActivateHUD()
        {
            // Falls back to a scene search when ObjectTracker returns no race manager.
            var raceMgr = ObjectTracker.GetObject<RaceManager>();

            if (raceMgr == null)
            {
                raceMgr = UnityEngine.Object.FindObjectOfType<RaceManager>();
            }

            if (!isLocalMultiplayer)
            {
                // Only the HUD matching the player count is started, and only when it is off or
                // fading out, so a HUD that is already fading in or shown is not restarted.
                if (hud1Player.FadingState == ScreenFadeState.Deactivated || 
                    hud1Player.FadingState == ScreenFadeState.FadingOut)
                {
                    hud1Player.RaceMgr = raceMgr;
                    hud1Player.ActivateScreen();
                }
            }
            else
            {
                if (hud2Players.FadingState == ScreenFadeState.Deactivated ||
                    hud2Players.FadingState == ScreenFadeState.FadingOut)
                {
                    hud2Players.RaceMgr = raceMgr;
                    hud2Players.ActivateScreen();
                }
            }
        }

        void DeactivateHUD()
        {
            // Both HUDs are checked regardless of player count, and whichever is shown or fading
            // in is stopped.
            if (hud1Player.FadingState == ScreenFadeState.Active || 
                hud1Player.FadingState == ScreenFadeState.FadingIn)
            {
                hud1Player.DeactivateScreen();
            }

            if (hud2Players.FadingState == ScreenFadeState.Active || 
                hud2Players.FadingState == ScreenFadeState.FadingIn)
            {
                hud2Players.DeactivateScreen();
            }
        }

        public void ShowCurrentSongInfo()
        {
            // The notification component is only found in Init, so this may run before Init has
            // been called elsewhere.
            if (!initialized)
            {
                Init();
            }

            if (songInfoNotification != null)
            {
                songInfoNotification.ShowCurrentSongInfo();
            }
        }

        public void OnShowHideSaveIcon(bool show)
        {
            if (saveIconPanel != null)
            {
                saveIconPanel.gameObject.SetActive(show);
            }
        }
    }
}
