/*
 * Lets the host choose lobby type, game mode and allowed vehicle class with cycling buttons, then
 * create a lobby with those settings. Each button handler changes one field and refreshes its
 * label, and ActivateScreen refreshes all three labels so they match the values kept from the last
 * visit. Creating a lobby leaves any current lobby and creates a new one. It stores the game mode
 * and vehicle class as lobby data, adds the local player and copies the settings into
 * GameSetupInfo. On success it switches to the in-lobby screen; on failure it logs the problem and
 * shows the error screen.
 */
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LobbyType = Shared.Networking.Lobby.LobbyType;

namespace Menus
{
    using LocManager = Shared.Menus.LocalizationManager;

    public class OnlineCreateLobbyScreen : BaseMenuScreen
    {
        // ===== UI Elements  ==================================
        public Shared.Menus.UUIKeyButton backButton;
        public Button lobbyTypeButton;
        public Button gameModeButton;
        public Button validVehiclesButton;
        public Button createLobbyButton;
        /// <summary>
        /// Each label is looked up in Init as the first text child of its button.
        /// </summary>
        private TMPro.TextMeshProUGUI lobbyTypeButtonLabel;
        private TMPro.TextMeshProUGUI gameModeButtonLabel;
        private TMPro.TextMeshProUGUI validVehiclesButtonLabel;
        private TMPro.TextMeshProUGUI createLobbyButtonLabel;
        // =====================================================

        private LobbyType lobbyType;
        private RaceType gameMode;
        /// <summary>
        /// Starts at all categories; lobbyType and gameMode start at their enum defaults.
        /// </summary>
        private VehicleClass validVehicles = VehicleClass.AllCategories;

        public override MenuScreenType Type { get { return MenuScreenType.OnlineCreateLobbyScreen; } }

        protected override void Init()
        {
            base.Init();
            lobbyTypeButtonLabel = lobbyTypeButton.GetComponentInChildren<TextMeshProUGUI>();
            gameModeButtonLabel = gameModeButton.GetComponentInChildren<TextMeshProUGUI>();
            validVehiclesButtonLabel = validVehiclesButton.GetComponentInChildren<TextMeshProUGUI>();
            createLobbyButtonLabel = createLobbyButton.GetComponentInChildren<TextMeshProUGUI>();
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();
            UpdateLobbyTypeButtonLabel();
            UpdateGameModeButtonLabel();
            UpdateValidVehiclesButtonLabel();
        }

        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();
            if (NetworkManager.Instance == null)
            {
                OnlineErrorScreen.ShowOnlineError("Error! Network manager is not available!");
            }
        }

        public override void DeactivateScreen()
        {
            base.DeactivateScreen();
        }

        protected override void UpdateScreenInputs()
        {
            // Same debounce as the other online screens; only the back button is handled from
            // gamepad input here.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                return;
            }

            if (inputs.bPressed)
            {
                FakeButtonClick(backButton.Button);
                timeSinceLastPress = 0.0f;
            }
        }

        private void UpdateLobbyTypeButtonLabel()
        {
            string lobbyTypeName = "";
            // Any other lobby type leaves the label empty.
            switch( lobbyType )
            {
                case LobbyType.FRIENDS_ONLY: lobbyTypeName = LocManager.Get("FRIENDS_ONLY"); break;
                case LobbyType.PUBLIC: lobbyTypeName = LocManager.Get("PUBLIC"); break;
            }

            lobbyTypeButtonLabel.text = lobbyTypeName;
        }

        private void UpdateGameModeButtonLabel()
        {
            string gameModeName = GameEnums.GetLocalizedRaceTypeName(gameMode);
            gameModeButtonLabel.text = gameModeName;
        }

        private void UpdateValidVehiclesButtonLabel()
        {
            string validVehiclesName = GameEnums.GetLocalizedVehicleClassName(validVehicles);
            validVehiclesButtonLabel.text = validVehiclesName;
        }

        /// <summary>
        /// Returns true on success with errorStr empty; on false, errorStr holds the reason shown
        /// on the error screen.
        /// </summary>
        private bool CreateLobby(out string errorStr)
        {
            errorStr = "";
            NetworkManager networkMgr = NetworkManager.Instance;
            if (networkMgr == null)
            {
                errorStr = "Network Manager not available";
                return false;
            }

            // Any lobby still held is left before a new one is created.
            if (networkMgr.Lobby != null)
            {
                networkMgr.LeaveCurrentLobby();
            }

            Lobby createdLobby = networkMgr.CreateLobby(lobbyType, 8);
            if (createdLobby == null)
            {
                // The network manager's LastError becomes the message shown to the player.
                errorStr = networkMgr.LastError;
                return false;
            }

            createdLobby.AutoAcceptP2PConnections = true;
            // The enum values are stored as ints under the keys "ValidVehicles" and "GameMode".
            createdLobby.SetLobbyData("ValidVehicles", (int)validVehicles);
            createdLobby.SetLobbyData("GameMode", (int)gameMode);

            // Add the local (host) player
            createdLobby.AddLocalPlayer();

            // Configure initial event properties for the new lobby
            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            // Event settings go into the shared GameSetupInfo instance; the lap count is always
            // the default and the difficulty is always medium here.
            gameSetupInfo.gameType = GameType.Online;
            gameSetupInfo.eventSetup.eventType = gameMode;
            gameSetupInfo.eventSetup.numLaps = NumLapsType.Default;
            gameSetupInfo.eventSetup.validCars = validVehicles;
            gameSetupInfo.eventSetup.difficulty = DifficultyType.Medium;

            return true;
        }

        public void OnGoBackToMenu()
        {
            manager.PlayCancelSound();
            manager.ChangeScreen(MenuScreenType.OnlineMainMenu);
        }

        public void OnCreateLobby()
        {
            string errorStr;
            if (CreateLobby(out errorStr))
            {
                manager.PlayAcceptSound();
                manager.ChangeScreen(MenuScreenType.OnlineInLobbyScreen);
            }
            else
            {
                Logger.LogFormat(LogChannels.Menus, "Error creating lobby. Error String = {0}", errorStr);
                // Failure plays the cancel sound, and the message is passed on to the error
                // screen.
                manager.PlayCancelSound();
                OnlineErrorScreen.ShowOnlineError(errorStr);
            }
        }

        public void OnChangeLobbyType()
        {
            if (lobbyType == LobbyType.FRIENDS_ONLY)
            {
                lobbyType = LobbyType.PUBLIC;
            }
            else
            {
                lobbyType = LobbyType.FRIENDS_ONLY;
            }

            UpdateLobbyTypeButtonLabel();
        }

        public void OnChangeGameMode()
        {
            // The default RaceType value becomes NormalRace; any other current value becomes
            // BattleRace.
            if (gameMode == default(RaceType))
            {
                gameMode = RaceType.NormalRace;
            }
            else
            {
                gameMode = RaceType.BattleRace;
            }

            UpdateGameModeButtonLabel();
        }

        public void OnChangeValidVehicles()
        {
            // Cycles AllCategories, WhackyCars, MuscleCars, GranTurismo, Supercars, SingleSeaters;
            // SingleSeaters or any other value wraps back to AllCategories.
            if (validVehicles == VehicleClass.AllCategories)
            {
                validVehicles = VehicleClass.WhackyCars;
            }
            else if (validVehicles == VehicleClass.WhackyCars)
            {
                validVehicles = VehicleClass.MuscleCars;
            }
            else if (validVehicles == VehicleClass.MuscleCars)
            {
                validVehicles = VehicleClass.GranTurismo;
            }
            else if (validVehicles == VehicleClass.GranTurismo)
            {
                validVehicles = VehicleClass.Supercars;
            }
            else if (validVehicles == VehicleClass.Supercars)
            {
                validVehicles = VehicleClass.SingleSeaters;
            }
            else
            {
                validVehicles = VehicleClass.AllCategories;
            }

            UpdateValidVehiclesButtonLabel();
        }
    }
}
