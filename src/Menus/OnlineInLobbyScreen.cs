using Shared;
using Shared.Inputs;
using Shared.Menus;
using Shared.Networking;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Menus
{
    /// <summary>
    /// Functions similarly to CarSelectScreen, except it is used to update and initialize information after creating/joining a lobby.
    /// That includes: car info of players in lobby, game mode, track
    /// At this point, an online race is just a number of local players (1, to be precise) and the other "players" are data gathered from the lobby.
    /// </summary>
    public class OnlineInLobbyScreen : BaseMenuScreen
    {
        public enum State
        {
            SelectingCar,
            CarLocked,
            ConfirmingExit,
            Count
        }

        public const float TimeWithNoLobbyToTriggerError = 1.0f;

        [Tooltip("Root button to back out of this menu")]
        public UUIKeyButton backButton;

        [Tooltip("Button that locks the current choice for this lobby and waits for other players to do the same")]
        public UUIKeyButton lockCarButton;

        [Tooltip("Button that unlocks the locked car so the player can keep changing it")]
        public UUIKeyButton unlockCarButton;

        [Tooltip("Button to go to the paint job selection menu")]
        public UUIKeyButton changePaintjobButton;

        /// <summary>
        /// This button allows us to bring up the steam friends list overlay (otherwise, without the button, the overlay never launches)
        /// </summary>
        [Tooltip("Button that shows the steam friends overlay to invite friends to the lobby")]
        public UUIKeyButton inviteButton;

        [Tooltip("Button to start the găme")]
        public UUIKeyButton startButton;

        [Tooltip("Button to find the next valid vehicle in the lobby [UI Only]")]
        public Button nextVehicleButton;

        [Tooltip("Button to find the previous valid vehicle in the lobby [UI Only]")]
        public Button prevVehicleButton;

        [Tooltip("Root element that you can turn on/off to quickly show/hide the confirm exit dialog.")]
        public GameObject confirmExitDialogRoot;

        [Tooltip("Button to confirm exit from this menu")]
        public UUIKeyButton confirmExitYesButton;

        [Tooltip("Button to cancel exit from this menu")]
        public UUIKeyButton confirmExitNoButton;

        [Tooltip("Label displaying current track")]
        public TextMeshProUGUI trackNameLabel;

        [Tooltip("Label displaying current game mode")]
        public TextMeshProUGUI gameModeLabel;

        [Tooltip("Label displaying the category of valid vehicles")]
        public TextMeshProUGUI validCarsLabel;

        [Tooltip("Raw image (not UIImage) of the track preview")]
        public RawImage trackImage;

        [Tooltip("Notification shown to player notice that the lobby is mid-game")]
        public GameObject inRaceNotification;

        [Tooltip("Widget used to represent each lobby player")]
        public InLobbyPlayerInfoWidget[] lobbyPlayers;


        // Lobby info
        private VehicleClass validVehicles = VehicleClass.AllCategories;
        private string trackLevelName = "";


        private State state;
        private MenuBackground menuBg;

        private NetworkManager networkMgr;
        private Lobby lobby;
        private NetworkPlayer localPlayer;
        private RaceType gameMode;

        // Current car state
        private VehicleInfo selectedCar;
        private PaintjobInfo selectedPaintjob;
        private int selectedPaintjobIndex;

        // Some state of the lobby that we need to clearly know so that the player can join an already-in-progress race
        private bool isLobbyInRace;

        // Wait a bit before we show an error message to the user if we still can't find the lobby
        private float timeWithNoLobby;
        private string errorMessage = "";
        private bool forceShowOnlineError;

        public override MenuScreenType Type => MenuScreenType.OnlineInLobbyScreen;

        void OnDestroy()
        {
            if (lobby != null)
            {
                lobby.EnterLobbyEvent -= OnEnterLobby;
                lobby.LeftLobbyEvent -= OnLeftLobby;
                lobby.LobbyDataUpdated -= OnLobbyDataChanged;
                lobby.LobbyMembersChanged -= OnLobbyMembersChanged;
            }

            lobby = null;
        }

        protected override void Init()
        {
            base.Init();

            networkMgr = NetworkManager.Instance;
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            // For safety, hijack the background and set it accordingly
            menuBg = Manager.MenuBg;
            menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.OnlineScene);

            // Sweep the forced error flag
            forceShowOnlineError = false;

            confirmExitDialogRoot.SetActive(false);

            // Acquire any initial info, and update widgets
            AcquireAllLobbyInfoAndUpdateWidgets();

            // Register for events
            if (lobby != null)
            {
                lobby.LobbyCreationFinished -= OnEnterLobby;
                lobby.EnterLobbyEvent -= OnEnterLobby;
                lobby.LeftLobbyEvent -= OnLeftLobby;
                lobby.LobbyDataUpdated -= OnLobbyDataChanged;
                lobby.LobbyMembersChanged -= OnLobbyMembersChanged;

                lobby.LobbyCreationFinished += OnEnterLobby;
                lobby.EnterLobbyEvent += OnEnterLobby;
                lobby.LeftLobbyEvent += OnLeftLobby;
                lobby.LobbyDataUpdated += OnLobbyDataChanged;
                lobby.LobbyMembersChanged += OnLobbyMembersChanged;
            }

            // If we're the lobby owner, then we also need to make sure there's a valid track (since one, by default, might not be chosen if we're hosting the lobby)
            if (lobby != null && localPlayer != null)
            {
                if (localPlayer.IsLobbyOwner)
                {
                    ChooseRandomTrack();

                    // In case the track didn't actually change
                    UpdateLobbyInfoWidgets();
                }
            }

            state = State.SelectingCar;

            lockCarButton.gameObject.SetActive(true);
            unlockCarButton.gameObject.SetActive(false);
            inviteButton.gameObject.SetActive(true);
            startButton.gameObject.SetActive(false);

            FindPlayerCar(out selectedCar, out selectedPaintjob);
            UpdateSelectedVehicle();

            inRaceNotification.SetActive(isLobbyInRace);
        }

        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();

            menuBg = Manager.MenuBg;
            menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.OnlineScene);

            // Get the network manager and the lobby
            if (NetworkManager.Instance == null)
            {
                // Temporary solution for errors
                OnlineErrorScreen.ShowOnlineError("Error! Network manager is not available!");
                return;
            }

            networkMgr = NetworkManager.Instance;
            lobby = networkMgr.Lobby;

            if (lobby == null)
            {
                // Temporary solution for errors
                OnlineErrorScreen.ShowOnlineError("Error! The player is not in a valid lobby!");
                return;
            }

            localPlayer = networkMgr.GetLocalPlayer(lobby);
            if (localPlayer == null)
            {
                // Temporary solution for errors
                OnlineErrorScreen.ShowOnlineError("Error! The local player is not in the lobby!");
                return;
            }

            lobby.RefreshPlayersInLobby();
            UpdateLobbyPlayerWidgets();
        }

        protected override void StartFadingOut()
        {
            Logger.Log(LogChannels.Menus, "Starting fading out the OnlineInLobbyScreen");
            base.StartFadingOut();
            
            // Unregister callbacks
            if (lobby != null)
            {
                // Before we get rid of the lobby reference completely, be sure that if the local player fades out, other menus don't just give up and assume their local player is out of the lobby as well
                lobby.LobbyCreationFinished -= OnEnterLobby;
                lobby.EnterLobbyEvent -= OnEnterLobby;
                lobby.LeftLobbyEvent -= OnLeftLobby;
                lobby.LobbyDataUpdated -= OnLobbyDataChanged;
                lobby.LobbyMembersChanged -= OnLobbyMembersChanged;

                lobby.LeaveLobby();
            }

            // Make sure to clear those references - either the back button was clicked, or the player was removed from the lobby externaly
            lobby = null;
            isLobbyInRace = false;
        }

        public override void DeactivateScreen()
        {
            base.DeactivateScreen();

            menuBg.DestroyOnlineRacePlayerCar();

            if (lobby != null)
            {
                // Before we get rid of the lobby reference completely, be sure that if the local player fades out, other menus don't just give up and assume their local player is out of the lobby as well
                lobby.LobbyCreationFinished -= OnEnterLobby;
                lobby.EnterLobbyEvent -= OnEnterLobby;
                lobby.LeftLobbyEvent -= OnLeftLobby;
                lobby.LobbyDataUpdated -= OnLobbyDataChanged;
                lobby.LobbyMembersChanged -= OnLobbyMembersChanged;
                
                lobby.LeaveLobby();
            }

            // Make sure to clear those references - either the back button was clicked, or the player was removed from the lobby externaly
            lobby = null;
            isLobbyInRace = false;
        }


        protected override void UpdateScreenInputs()
        {
            // Set the minimum amount of time which needs to pass from last action in order to perform new one
            // This is done to smooth out menu navigation
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            switch (state)
            {
                case State.SelectingCar:

                    // Should be able to go back, invite, lock the car, change car, or change paintjob
                    if (inputs.bPressed)
                    {
                        FakeButtonClick(backButton.Button);
                        timeSinceLastPress = 0;
                    }
                    else if (inputs.aPressed)
                    {
                        FakeButtonClick(lockCarButton.Button);
                        timeSinceLastPress = 0;
                    }
                    else if (inputs.xPressed)
                    {
                        FakeButtonClick(changePaintjobButton.Button);
                        timeSinceLastPress = 0;
                    }
                    else if (inputs.leftStickHorizontal < -0.5f ||
                             inputs.dpadLeft)
                    {
                        FakeButtonClick(prevVehicleButton);
                        timeSinceLastPress = 0;
                    }
                    else if (inputs.leftStickHorizontal > 0.5f ||
                             inputs.dpadRight)
                    {
                        FakeButtonClick(nextVehicleButton);
                        timeSinceLastPress = 0;
                    }
                    break;

                case State.CarLocked:

                    // Should be able to unlock the car, invite, and start the game
                    if (inputs.bPressed)
                    {
                        FakeButtonClick(unlockCarButton.Button);
                        timeSinceLastPress = 0;
                    }
                    else if (inputs.aPressed && localPlayer.IsLobbyOwner && startButton.gameObject.activeInHierarchy)
                    {
                        FakeButtonClick(startButton.Button);
                        timeSinceLastPress = 0;
                    }
                    break;

                case State.ConfirmingExit:
                    if (inputs.aPressed)
                    {
                        FakeButtonClick(confirmExitYesButton.Button);
                        timeSinceLastPress = 0;
                    }
                    else if (inputs.bPressed)
                    {
                        FakeButtonClick(confirmExitNoButton.Button);
                        timeSinceLastPress = 0;
                    }

                    break;
            }

            // Universal: Show friends overlay
            if (inputs.yPressed)
            {
                FakeButtonClick(inviteButton.Button);
                timeSinceLastPress = 0;
            }
        }



        protected override void ScreenUpdate()
        {
            // Check whether or not the lobby is problematic for some reason
            NetworkManager nm = NetworkManager.Instance;
            bool badLobby = false;

            if (FadingState == ScreenFadeState.Fading_In_Complete)
            {
                badLobby = nm == null || nm.Lobby == null;
            }

            // We found out earlier there's a forced online error message
            if (forceShowOnlineError)
            {
                forceShowOnlineError = false;
                OnlineErrorScreen.ShowOnlineError(errorMessage);
            }
            // For safety, wait a tiny bit before we give up because we don't have a lobby
            else if (badLobby)
            {
                float dt = Time.deltaTime;
                timeWithNoLobby += dt;

                if (timeWithNoLobby >= TimeWithNoLobbyToTriggerError)
                {
                    // Temporary solution for errors
                    OnlineErrorScreen.ShowOnlineError(LocalizationManager.Get("ONLINE_ERROR_GENERIC"));
                }
            }
            else
            {
                // It's possible the level is set to something invalid, and that's not the level anyone wants to play at
                // Just choose a level for now
                if (!IsLevelValid())
                {
                    NetworkPlayer p = nm.GetLocalPlayer(nm.Lobby);
                    if (p != null)
                    {
                        if (p.IsLobbyOwner)
                        {
                            ChooseRandomTrack();
                        }
                    }
                }

                timeWithNoLobby = 0;
            }
        }

        private void AcquireAllLobbyInfoAndUpdateWidgets()
        {
            // Acquire the lobby and local player (if any)
            lobby = networkMgr.Lobby;
            localPlayer = networkMgr.GetLocalPlayer(lobby);

            Logger.LogFormat("Acquiring lobby info. Lobby state = {0}. Local player = {1}", 
                (lobby != null ? lobby.LobbyState.ToString() : "Null"),
                (localPlayer != null ? localPlayer.Name : "Null"));

            // Get any info about the lobby
            GetLobbyInfo();
            GetTrackFromLobby();



            // Update widgets
            UpdateLobbyInfoWidgets();
            UpdateLobbyPlayerWidgets();
        }

        private void GetLobbyInfo()
        {
            if (lobby == null)
                return;

            GameSetupInfo g = GameSetupInfo.Instance;

            // Game mode:
            int i = (int)g.eventSetup.eventType;
            bool success = lobby.GetLobbyData("GameMode", ref i);
            if (success)
            {
                gameMode = (RaceType)i;
                g.eventSetup.eventType = gameMode;
            }
            else if (localPlayer.IsLobbyOwner)
            {
                gameMode = (RaceType)i;
                lobby.SetLobbyData("GameMode", i);
            }

            // Valid cars:
            int j = (int)g.eventSetup.validCars;
            lobby.GetLobbyData("ValidVehicles", ref j);
            if (success)
            {
                validVehicles = (VehicleClass)j;
                g.eventSetup.validCars = validVehicles;
            }
            else if (localPlayer.IsLobbyOwner)
            {
                lobby.SetLobbyData("ValidVehicles", j);
            }
        }

        public void ChooseRandomTrack()
        {
            LevelManager lm = LevelManager.Instance;

            int numValidTracks = lm.GetNumValidTracksForRaceType(gameMode);
            int index = UnityEngine.Random.Range(0, numValidTracks);

            TrackInfo t = lm.GetTrackFromRaceTypeAndIndex(gameMode, ref index);
            GameSetupInfo g = GameSetupInfo.Instance;

            trackLevelName = t.sceneName;
            g.levelName = trackLevelName;
            g.levelToLoad = trackLevelName;

            lobby.SetLobbyData("Track", trackLevelName);

            // Update the widgets too
            UpdateLobbyInfoWidgets();
        }

        // Get the track level name from the lobby and update the widgets
        public void GetTrackFromLobby()
        {
            if (lobby == null)
                return;

            // If the lobby data related to the track is an empty string, then we know that it was never assigned
            // Either the server did not assign the value, or we just now finished creating and THEN assigning the value on the server
            if (!lobby.GetLobbyData("Track", ref trackLevelName))
            {
                if (localPlayer.IsLobbyOwner)
                {
                    ChooseRandomTrack();
                }
            }

            Logger.LogFormat("GetTrackFromLobby is updating trackLevelName to [{0}]", trackLevelName);
        }

        public void UpdateLobbyInfoWidgets()
        {
            TrackInfo trackInfo = LevelManager.Instance.GetTrackInfo(trackLevelName);
            
            if (trackInfo != null)
            {
                Logger.LogFormat(LogChannels.Networking, "Track acquired from lobby info: {0} ({1})", trackInfo.LocalizedName, trackLevelName);

                trackNameLabel.text = trackInfo.LocalizedName;
                trackImage.gameObject.SetActive(true);
                trackImage.texture = trackInfo.image;
            }
            else
            {
                Logger.LogFormat(LogChannels.Networking, "Can't find track info from data in lobby: [{0}]", trackLevelName);

                trackNameLabel.text = "-";
                trackImage.gameObject.SetActive(false);
            }

            gameModeLabel.text = GameEnums.GetLocalizedRaceTypeName(gameMode);
            validCarsLabel.text = GameEnums.GetLocalizedVehicleClassName(validVehicles);
        }

        public void UpdateLobbyPlayerWidgets()
        {
            if (lobby == null)
                return;

            List<NetworkPlayer> players = lobby.Players;

            for (int i = 0; i < lobbyPlayers.Length; ++i)
            {
                // Give a player to this widget if it exists
                if (i < players.Count)
                {
                    lobbyPlayers[i].Player = players[i];
                }
                // Empty the widget
                else
                {
                    lobbyPlayers[i].Player = null;
                }
            }
        }

        public bool AllPlayersReadyToStart()
        {
            // This shouldn't run unless these are valid, but just be sure
            if (lobby == null || localPlayer == null || lobby.Players.Count <= 1)
            {
                return false;
            }

            bool allReady = true;
            for (int i = 0; i < lobby.Players.Count && allReady; ++i)
            {
                bool ready = false;
                if (lobby.Players[i].GetPlayerData("IsReady", ref ready))
                {
                    allReady = ready;
                }
                else
                {
                    allReady = false;
                }
            }

            return allReady;
        }

        public void ShowConfirmExitDialog()
        {
            confirmExitDialogRoot.SetActive(true);
            state = State.ConfirmingExit;
        }

        public void HideConfirmExitDialog()
        {
            confirmExitDialogRoot.SetActive(false);
            state = State.SelectingCar;
        }

        // Find the car to display in this menu
        private void FindPlayerCar(out VehicleInfo vehicle, out PaintjobInfo paintjob)
        {
            VehicleManager vm = VehicleManager.Instance;
            vehicle = null;
            paintjob = null;
            if (localPlayer != null)
            {
                // First, go with player data:
                string vehicleId = "";
                if (localPlayer.GetPlayerData("Vehicle", ref vehicleId))
                {
                    // The ID might not exist or could be bad, terminate early
                    if (!string.IsNullOrEmpty(vehicleId))
                    {
                        vehicle = vm.GetVehicleInfo(vehicleId);
                    }
                }

                // If we have a vehicle, then find/generate the paintjob
                if (vehicle != null)
                {
                    string ppName = "";
                    if (localPlayer.GetPlayerData("Paintjob", ref ppName))
                    {
                        // Name might not exist or bus bad, terminate early
                        if (!string.IsNullOrEmpty(ppName))
                        {
                            paintjob = vehicle.GetPaintjob(ppName, out selectedPaintjobIndex);
                        }
                    }

                    // Generate new paintjob for this player
                    if (paintjob == null)
                    {
                        selectedPaintjobIndex = 0;
                        string defPaintjobName = GameSetupInfo.Instance.UserInfo.vehiclePrefs.GetDefaultPaintjobForVehicleSingleRace(vehicle.id);
                        int i = Array.FindIndex(vehicle.paintjobs, p => p.name == defPaintjobName);
                        if (i >= 0 &&
                            i < vehicle.paintjobs.Length)
                        {
                            selectedPaintjobIndex = i;
                        }

                        paintjob = vehicle.paintjobs[selectedPaintjobIndex];
                    }
                }
            }

            // There is no valid lobby player data for the car on the server (We WANT to show a car, just a first one)
            if (vehicle == null)
            {
                // If we couldn't create an online player just yet, just go to the local player, since they'd be the only one
                GameSetupInfo g = GameSetupInfo.Instance;
                for (int i = 0; i < g.players.Length; ++i)
                {
                    if (GamepadInputs.IsLocalPlayer(g.players[i].inputType) && g.players[i].vehicleInfo != null)
                    {
                        VehicleSetupInfo vsi = g.players[i].vehicleInfo;
                        vehicle = vm.GetVehicleInfo(vsi.vehicleId);

                        // The vehicle is not valid so just quit
                        if (vehicle == null)
                        {
                            break;
                        }

                        paintjob = vehicle.GetPaintjob(vsi.paintjobId, out selectedPaintjobIndex);
                        if (paintjob != null)
                        {
                            break;
                        }

                        // We know the paintjob doesn't exist, probably an error, so just go to the first one
                        paintjob = vehicle.paintjobs[0];
                        selectedPaintjobIndex = 0;
                        break;
                    }
                }
            }

            // Make sure to check that the car is valid for this race
            // If it's not then change it!
            CheckValidSelectedCar();
        }

        // If the current car is invalid, just choose something else
        private bool CheckValidSelectedCar()
        {
            bool valid = true;
            if (selectedCar == null ||
                (selectedCar.vehicleClass & validVehicles) == 0)
            {
                valid = false;

                // Choose something else, at this point it shouldn't really matter what we choose?
                VehicleManager vm = VehicleManager.Instance;
                selectedCar = vm.GetFirstVehicleOfType(validVehicles);
                selectedPaintjob = selectedCar.paintjobs[0];
                selectedPaintjobIndex = 0;
            }

            return valid;
        }

        private void UpdateSelectedVehicle()
        {
            if (selectedCar == null)
                return;

            menuBg.SetCarForPlayerInOnlineRace(selectedCar);
            menuBg.SetCarPaintjobForPlayerInOnlineRace(selectedCar, selectedPaintjobIndex);

            UpdateVehicleInLobby();
        }

        private void UpdateVehicleInLobby()
        {
            if (localPlayer == null || lobby == null)
                return;

            bool success = localPlayer.SetPlayerData("Vehicle", selectedCar.id);
            success = localPlayer.SetPlayerData("Paintjob", selectedPaintjob.name) & success;
        }

        private void LockSelectedCar()
        {
            if (selectedCar == null)
                return;

            if (!CheckValidSelectedCar())
            {
                UpdateSelectedVehicle();
                return;
            }

            UpdateVehicleInLobby();
            localPlayer.SetPlayerData("IsReady", true);

            state = State.CarLocked;

            UpdateLobbyPlayerWidgets();
        }

        private void UnlockSelectedCar()
        {
            localPlayer.SetPlayerData("IsReady", false);

            state = State.SelectingCar;

            UpdateLobbyPlayerWidgets();
        }

        // Called by the lobby owner before beginning the race
        public void FillGameSetupInfoServer()
        {
            GameSetupInfo g = GameSetupInfo.Instance;

            g.gameType = GameType.Online;
            g.levelName = trackLevelName;
            g.eventSetup.difficulty = DifficultyType.Medium;     // Variable on Client basis
            g.eventSetup.eventType = gameMode;
            g.eventSetup.numLaps = NumLapsType.Default;          // Variable on Client basis
            g.eventSetup.validCars = validVehicles;

            // Fill in each player based on the players currently in the lobby, and in order too!
            string logStr = "";

            g.players = new PlayerSetupInfo[8];
            for (int i = 0; i < g.players.Length; ++i)
            {
                // Configure a player setup info for the player at that index in the list, if there's a player
                if (i < lobby.Players.Count)
                {
                    NetworkPlayer np = lobby.Players[i];
                    
                    PlayerSetupInfo psi = ConfigureOnlinePlayer(np);
                    psi.index = i;
                    
                    g.players[i] = psi;

                    logStr += string.Format("Player[{0}] is not AI. Type = {1}, {2}. NetworkPlayer = {3} ({4})\n",
                        i, np.Type, np.InputType, np.ID, (psi.networkPlayer != null ? psi.networkPlayer.ID : "Null"));
                }
                // Else, this is just an AI player
                else
                {
                    g.players[i] = new PlayerSetupInfo();
                    g.players[i].GenerateDefaultInfo();
                    g.players[i].name = string.Format("AI Player {0}", i + 1);
                    g.players[i].inputType = InputType.AI_Peasy;
                    g.players[i].index = i;
                }
            }

            Logger.LogFormat(LogChannels.Networking, "Configuring gamesetupinfo. PlayersInfo:\n{0}", logStr);

            g.NumLocalPlayers = 1;  // Only one local player for an online race, since it's all online
            g.NumPlayers = 8;

            g.ConfigureAIPlayers();
        }

        private PlayerSetupInfo ConfigureOnlinePlayer(NetworkPlayer p)
        {
            PlayerSetupInfo psi = new PlayerSetupInfo();

            psi.networkPlayer = p;
            psi.name = p.Name;
            psi.skill = 1.0f;

            // Remote players need to be confgured based on the vehicle data stored in the lobby
            if (p.Type == NetworkPlayerType.Local)
            {
                GameSetupInfo g = GameSetupInfo.Instance;
                psi.inputType = g.DefaultInputType;
                psi.rewiredPlayer = g.userInfo.RewiredPlayer;
                psi.vehicleInfo.vehicleId = selectedCar.id;
                psi.vehicleInfo.paintjobId = selectedPaintjob.name;
                psi.vehicleInfo.upgradesInfo = null;
            }
            else
            {
                psi.inputType = InputType.RemotePlayer;
                psi.rewiredPlayer = null;
                psi.vehicleInfo.vehicleId = "Corvette";
                psi.vehicleInfo.paintjobId = "Default";
                psi.vehicleInfo.upgradesInfo = null;

                bool success = p.GetPlayerData("Vehicle", ref psi.vehicleInfo.vehicleId);
                success = p.GetPlayerData("Paintjob", ref psi.vehicleInfo.paintjobId) & success;
                if (!success)
                {
                    Logger.LogWarningFormat(LogChannels.Networking, "Error retrieving vehicle info (vehicle ID and/or paintjob name) from network player: {0}", p.Name);
                }
            }

            return psi;
        }
        
        private void SendGameSetupInfoToLobby()
        {
            GameSetupInfo g = GameSetupInfo.Instance;

            // Send the game mode and valid vehicle types
            int i = (int)gameMode;
            int j = (int)validVehicles;
            lobby.SetLobbyData("GameMode", i);
            lobby.SetLobbyData("ValidVehicles", j);
            lobby.SetLobbyData("Track", trackLevelName);

            // For the players in the lobby, just use the player info setup in the info directly
            for (int k = 0; k < g.players.Length; ++k)
            {
                SendPlayerSetupInfoToLobby(k, g.players[k]);
            }
        }

        private void SendPlayerSetupInfoToLobby(int index, PlayerSetupInfo playerInfo)
        {
            // Setup the steam ID of this player setup (empty if null, as is with an AI player)
            NetworkPlayer np = playerInfo.networkPlayer;
            string id = (np != null ? np.ID : "");

            // Get the vehicle ID and the paintjob ID
            string vehicleId = playerInfo.vehicleInfo.vehicleId;
            string paintjobId = playerInfo.vehicleInfo.paintjobId;
            
            // Semi-colon seperated values, to result in the following:
            // id;vehicleId;paintjobId
            string l = string.Format("{0};{1};{2}", id, vehicleId, paintjobId);
            string k = string.Format("Player[{0}]", index);

            lobby.SetLobbyData(k, l);
        }

        // This should be run by clients after hearing from the lobby that data is ready to initialize the race, or as a host before creating the lobby so we don't have to wait
        // Returns true if this player is local and the setup is valid!
        private bool ConfigureSetupInfoFromLobby()
        {
            // Get data about game type and level
            int i = (int)gameMode;
            int j = (int)validVehicles;
            lobby.GetLobbyData("GameMode", ref i);
            lobby.GetLobbyData("ValidVehicles", ref j);
            lobby.GetLobbyData("Track", ref trackLevelName);

            gameMode = (RaceType)i;
            validVehicles = (VehicleClass)j;

            GameSetupInfo g = GameSetupInfo.Instance;

            g.gameType = GameType.Online;
            g.levelName = trackLevelName;
            g.eventSetup.difficulty = DifficultyType.Medium;     // Variable on Client basis
            g.eventSetup.eventType = gameMode;
            g.eventSetup.numLaps = NumLapsType.Default;          // Variable on Client basis
            g.eventSetup.validCars = validVehicles;

            g.NumLocalPlayers = 1;  // Only one local player for an online race, since it's all online
            g.NumPlayers = 8;

            // Now get data about the players... which is stored in seperate lobby values, with a key to indicate which player it corresponds to
            string logStr = "";
            g.players = new PlayerSetupInfo[8];
            for (int k = 0; k < 8; ++k)
            {
                g.players[k] = ConfigurePlayerSetupInfoFromLobby(k, ref logStr);
            }

            // Finally, find if this player should start the race or not
            // If our GamepadInput type is a local player then we should start the race
            // (If we're not local, then we'll receive the data from the lobby eventually which we'll apply manually after the game's loaded
            bool isValid = false;
            for (int k = 0; !isValid && k < g.players.Length; ++k)
            {
                isValid = GamepadInputs.IsLocalPlayer(g.players[k].inputType);
            }

            Logger.LogFormat(LogChannels.Networking, "Finished configuring setup info from info on server. IsValid = {0}\n{1}",
                isValid, logStr);

            return isValid;
        }

        private PlayerSetupInfo ConfigurePlayerSetupInfoFromLobby(int index, ref string logStr)
        {
            GameSetupInfo g = GameSetupInfo.Instance;
            PlayerSetupInfo psi = new PlayerSetupInfo();

            psi.index = index;

            // First get the data owned by the server in the lobby
            string data = "";

            // The keys used to keep track of each player's entry
            // Has form "Player[x]" where x = playerIndex
            string playerKey = string.Format("Player[{0}]", index);

            logStr += playerKey + " - ";

            // We need at least 3 things from the lobby data for this data to be usable
            bool success = lobby.GetLobbyData(playerKey, ref data);
            string[] lineParts = null;

            // We have lobby data
            if (success && !string.IsNullOrEmpty(data))
            {
                // Split the data into the seperate value types and then figure out what to do with it
                lineParts = data.Split(';');
            }

            // Good lobby data, so use it!
            if (lineParts != null &&
                lineParts.Length == 3)
            {
                // Now generate the player setup data based on what's obtained from the server
                // This player's networkId (steam IDm or whatever), the name of the vehicle, and the name of the paintjob
                string id = lineParts[0];
                string vehicleId = lineParts[1];
                string paintjobId = lineParts[2];

                // Find the network player associate with the Steam ID of this info
                NetworkPlayer np = null;
                if (!string.IsNullOrEmpty(id))
                {
                    np = lobby.FindPlayerInLobby(id);
                }
                
                psi.networkPlayer = np;

                // If we got the network player, then we know the player's still in the lobby!
                // Otherwise, if we didn't find the network player, then the player probably LEFT
                // In that case, we turn the player that used to be at this index into an AI
                if (np != null)
                {
                    psi.inputType = (np.Type == NetworkPlayerType.Local) ? g.DefaultInputType : InputType.RemotePlayer;
                    psi.name = np.Name;
                    psi.skill = 1.0f;
                    psi.rewiredPlayer = (np.Type == NetworkPlayerType.Local) ? g.userInfo.RewiredPlayer : null;
                }
                else
                {
                    psi.inputType = InputType.AI_Peasy;
                    psi.name = string.Format("AI Player {0}", index);
                    psi.skill = 0.7f;
                    psi.rewiredPlayer = null;
                }
                
                // Vehicle and paintjob types can be used regardless of whether a player left
                psi.vehicleInfo.vehicleId = vehicleId;
                psi.vehicleInfo.paintjobId = paintjobId;
                psi.vehicleInfo.upgradesInfo = null;

                logStr += string.Format("NetworkPlayer = {0} [{1}], inputTye = {2}, Vehicle = [{3}], Paintjob = [{4}]\n",
                    np != null ? np.Name : "Null",
                    id, psi.inputType,
                    vehicleId, paintjobId);
            }
            // Welp, do nothing: the server isn't configured right I guess so we can't do what we need to
            else
            {
                Logger.LogWarningFormat(LogChannels.Networking, "Error retrieving player data from the lobby for player {0}", index);
                Logger.LogWarningFormat(LogChannels.Networking, "Parsed line: {0} (key = {1}): {2} num parts (there should be 3)",
                    data, playerKey, lineParts != null ? lineParts.Length.ToString() : "null");

                // We can still set an AI value though so that the race can be valid-ish
                psi.inputType = InputType.AI_Peasy;
                psi.name = string.Format("AI Player {0}", index);
                psi.rewiredPlayer = null;
                psi.networkPlayer = null;
                psi.skill = 0.7f;
                psi.vehicleInfo.vehicleId = "Corvette";
                psi.vehicleInfo.paintjobId = "Default";
                psi.vehicleInfo.upgradesInfo = null;
                logStr += string.Format("Default AI Player generated\n");
            }

            return psi;
        }

        private bool IsLevelValid()
        {
            bool valid = !string.IsNullOrEmpty(trackLevelName);
            if (valid)
            {
                valid = LevelManager.Instance.GetTrackInfo(trackLevelName) != null;
            }

            return valid;
        }



        //
        // Button click callbacks
        //

        public void OnGoBackToMenu()
        {
            manager.PlayCancelSound();
            ShowConfirmExitDialog();
        }

        public void OnConfirmExit()
        {
            manager.PlayAcceptSound();
            manager.ChangeScreen(MenuScreenType.OnlineMainMenu);
        }

        public void OnCancelExit()
        {
            manager.PlayCancelSound();
            HideConfirmExitDialog();
        }

        public void OnLockVehicle()
        {
            // Little weird but this is the way the buttons were set up
            // Have to do this in the callback because we do many UI Activations/Deactivations
            //  which also happen to disable those buttons
            // Note: Do this before functions as lobby functions might cancel the lobby actions and another call back might immediately follow which would call this again and cause
            //  two pops
            lockCarButton.gameObject.SetActive(false);
            backButton.gameObject.SetActive(false);
            changePaintjobButton.gameObject.SetActive(false);
            unlockCarButton.gameObject.SetActive(true);

            LockSelectedCar();

            bool activateStart = localPlayer.IsLobbyOwner && AllPlayersReadyToStart();
            startButton.gameObject.SetActive(activateStart);
        }

        public void OnUnlockVehicle()
        {
            // Little weird but we have to do this in order to make the inverse of the above OnLockVehicle to work
            unlockCarButton.gameObject.SetActive(false);
            lockCarButton.gameObject.SetActive(true);
            backButton.gameObject.SetActive(true);
            changePaintjobButton.gameObject.SetActive(true);

            UnlockSelectedCar();
        }

        public void OnNextVehicle()
        {
            VehicleManager vm = VehicleManager.Instance;
            
            // Find the new selected car and automatically choose the paintjob unless the player already unlocked it
            selectedCar = vm.GetNextVehicleOfType(selectedCar, validVehicles);
            selectedPaintjobIndex = 0;
            string defPaintjobName = GameSetupInfo.Instance.UserInfo.vehiclePrefs.GetDefaultPaintjobForVehicleSingleRace(selectedCar.id);
            int index = Array.FindIndex(selectedCar.paintjobs, p => p.name == defPaintjobName);
            if (index >= 0 &&
                index < selectedCar.paintjobs.Length)
            {
                selectedPaintjobIndex = index;
            }
            selectedPaintjob = selectedCar.paintjobs[selectedPaintjobIndex];
            
            UpdateSelectedVehicle();
        }

        public void OnPrevVehicle()
        {
            VehicleManager vm = VehicleManager.Instance;
             
            // Find the new selected car and automatically choose the paintjob unless the player already unlocked it
            selectedCar = vm.GetPrevVehicleOfType(selectedCar, validVehicles);
            selectedPaintjobIndex = 0;
            string defPaintjobName = GameSetupInfo.Instance.UserInfo.vehiclePrefs.GetDefaultPaintjobForVehicleSingleRace(selectedCar.id);
            int index = Array.FindIndex(selectedCar.paintjobs, p => p.name == defPaintjobName);
            if (index >= 0 &&
                index < selectedCar.paintjobs.Length)
            {
                selectedPaintjobIndex = index;
            }
            selectedPaintjob = selectedCar.paintjobs[selectedPaintjobIndex];
            UpdateSelectedVehicle();
        }

        public void OnChangePaintjob()
        {
            // Loop through the paintjobs for this vehicle and switch to the next one the player has already unlocked
            UnlocksUserInfo.VehicleUnlockInfo vui = GameSetupInfo.Instance.UserInfo.careerInfo.unlocksInfo.GetVehicleUnlockInfo(selectedCar.id);
            int maxPj = selectedCar.paintjobs.Length;
            for (int i = 0; i < maxPj; ++i)
            {
                // unlockedPaintjob != 0 == unlocked
                // unlockedPaintjob == 0 == locked
                selectedPaintjobIndex = (selectedPaintjobIndex + 1) % maxPj;
                if (vui.paintjobs[selectedPaintjobIndex] != 0)
                {
                    break;
                }
            }

            selectedPaintjob = selectedCar.paintjobs[selectedPaintjobIndex];
            UpdateSelectedVehicle();
            GameSetupInfo.Instance.UserInfo.vehiclePrefs.SetDefaultPaintjobForVehicleSingleRace(selectedCar.id, selectedPaintjob.name);
        }

        public void OnInvitePlayer()
        {
            networkMgr.ShowInviteHUD();
        }

        public void OnStartGame()
        {
            // Need to set the track because we can't be sure a valid one is assigned!
            if (localPlayer.IsLobbyOwner && !IsLevelValid())
            {
                ChooseRandomTrack();
            }

            if (localPlayer.IsLobbyOwner && AllPlayersReadyToStart())
            {
                FillGameSetupInfoServer();
                SendGameSetupInfoToLobby();
                lobby.SetLobbyData("OnlineRaceState", (int)OnlineRaceState.ReadyToRace);
                GameSetupInfo.Instance.LoadNextLevel();
            }
        }

        //
        // Lobby callbacks
        //
        public void OnEnterLobby(bool success)
        {
            Logger.LogFormat("OnEnterLobby. success = {0}", success);

            localPlayer = networkMgr.GetLocalPlayer(lobby);

            if (success && lobby != null && localPlayer != null)
            {
                if (localPlayer.IsLobbyOwner)
                {
                    ChooseRandomTrack();
                }

                AcquireAllLobbyInfoAndUpdateWidgets();
            }
            else
            {
                errorMessage = networkMgr.LastError;
                forceShowOnlineError = true;
            }
        }

        public void OnLeftLobby(Lobby lobby)
        {
            if (this.lobby == lobby)
            {
                NetworkManager nm = NetworkManager.Instance;

                if (!string.IsNullOrEmpty(nm.LastError))
                {
                    errorMessage = nm.LastError;
                    forceShowOnlineError = true;
                }
                else
                {
                    errorMessage = "Player left the lobby!";
                    forceShowOnlineError = true;
                }
            }
        }

        public void OnLobbyDataChanged(Lobby lobby)
        {
            if (this.lobby != lobby)
                return;

            if (localPlayer.IsLobbyOwner && !IsLevelValid())
            {
                ChooseRandomTrack();
            }

            GetLobbyInfo();
            GetTrackFromLobby();
            UpdateLobbyInfoWidgets();

            for (int i = 0; i < lobbyPlayers.Length; ++i)
            {
                lobbyPlayers[i].UpdateWidgets();
            }

            VehicleInfo previous = selectedCar;
            CheckValidSelectedCar();
            if (previous != selectedCar)
            {
                UpdateSelectedVehicle();
            }

            bool activateStart = localPlayer.IsLobbyOwner && AllPlayersReadyToStart();
            startButton.gameObject.SetActive(activateStart);

            // If the flag for online race has been set then we know we started and joined a lobby with a race already in progress
            int val = 0;
            bool success = lobby.GetLobbyData("OnlineRaceState", ref val);
            OnlineRaceState onlineRaceState = (OnlineRaceState)val;

            Logger.LogFormat(LogChannels.Networking, "OnlineRaceState = {0}", onlineRaceState);

            if (success &&
                onlineRaceState == OnlineRaceState.ReadyToRace &&
                ConfigureSetupInfoFromLobby())
            {
                GameSetupInfo.Instance.LoadNextLevel();
            }

            isLobbyInRace = onlineRaceState != OnlineRaceState.InLobby && lobby.Players.Count > 1;
            inRaceNotification.SetActive(isLobbyInRace);
        }

        public void OnLobbyMembersChanged(Lobby lobby)
        {
            if (this.lobby != lobby)
                return;

            if (localPlayer.IsLobbyOwner && !IsLevelValid())
            {
                ChooseRandomTrack();
            }

            UpdateLobbyPlayerWidgets();

            // If there's only one player left in the lobby, then the race must not be in progress
            if (lobby.Players.Count <= 1)
            {
                lobby.SetLobbyData("OnlineRaceState", (int)OnlineRaceState.InLobby);
                isLobbyInRace = false;
                inRaceNotification.SetActive(isLobbyInRace);
            }

            bool activateStart = localPlayer.IsLobbyOwner && AllPlayersReadyToStart();
            startButton.gameObject.SetActive(activateStart);
        }
    }
}
