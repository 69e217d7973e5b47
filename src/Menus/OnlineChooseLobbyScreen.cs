/*
 * Lets the player browse online lobbies of one type, scroll through their names and join one.
 * Activating the screen subscribes to the network manager's lobby-list event and requests a
 * friends-only list. When the list arrives, the names are copied into availableLobbies and drawn
 * into a window of labels centred on the selected index. Selecting asks the network manager to
 * join the lobby at that index and subscribes to the lobby's enter event. That event moves to the
 * in-lobby screen on success or to the error screen on failure. The State field blocks picking
 * another lobby while a join is pending, and deactivation unsubscribes from both events.
 */
using Shared.Networking;
using Shared.Networking.Messages;
using Shared.Networking.P2P;
using Shared.Networking.Steam;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LobbyType = Shared.Networking.Lobby.LobbyType;

namespace Menus
{
    using LocManager = Shared.Menus.LocalizationManager;

    public class OnlineChooseLobbyScreen : BaseMenuScreen
    {
        /// <summary>
        /// Drives input gating and label visibility; moves forward from ReceivingLobbyList to Idle,
        /// and to JoiningLobby once a join has started.
        /// </summary>
        public enum State
        {
            ReceivingLobbyList = 0, // Waiting to receive a list of available lobbies
            Idle = 1, // Lobby list is ready, player is choosing
            JoiningLobby = 2, // Waiting to complete the join process
            Count
        }

        // ===== UI Elements  ==================================
        public Shared.Menus.UUIKeyButton backButton;
        public Shared.Menus.UUIKeyButton selectButton;
        public Shared.Menus.UUIKeyButton lobbyTypeButton;
        public TextMeshProUGUI waitingLabel;   // Displayed while we're waiting to receive a list of lobbies
        public TextMeshProUGUI joiningLobbyLabel;  // Displayed when we are trying to join a lobby
        public TextMeshProUGUI[] lobbyNameLabels;
        /// <summary>
        /// Filled in Init from every text child of the lobby type button, so every one of them
        /// shows the current type name.
        /// </summary>
        private TextMeshProUGUI[] lobbyTypeLabels;
        // =====================================================

        private int lobbyIndex = -1;
        /// <summary>
        /// Lobby names only, rebuilt on each list update and cleared when the lobby type changes;
        /// lobbyIndex indexes into it, with -1 meaning nothing selected.
        /// </summary>
        private List<string> availableLobbies = new List<string>();

        private NetworkManager networkMgr;
        private State state;
        private LobbyType lobbyType;

        public override MenuScreenType Type { get { return MenuScreenType.OnlineChooseLobbyScreen; } }
        /// <summary>
        /// True only when lobbyIndex points into availableLobbies, so it is false while the list is
        /// empty or before one has arrived.
        /// </summary>
        bool CanSelectLobby { get { return lobbyIndex >= 0 && lobbyIndex < availableLobbies.Count; } }

        protected override void Init()
        {
            base.Init();
            // Passing true also collects labels on inactive children.
            lobbyTypeLabels = lobbyTypeButton.GetComponentsInChildren<TextMeshProUGUI>(true);
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();
            // Stays disabled until a list arrives; FinishFadingIn and OnLobbyListUpdated set it
            // again from CanSelectLobby.
            selectButton.Button.interactable = false;
            state = State.ReceivingLobbyList;
            waitingLabel.gameObject.SetActive(true);
            joiningLobbyLabel.gameObject.SetActive(false);

            // Register for events
            networkMgr = NetworkManager.Instance;
            if (networkMgr != null)
            {
                // Paired with the removal in DeactivateScreen, so repeated activations do not
                // stack handlers.
                networkMgr.AvailableLobbyListUpdated += OnLobbyListUpdated;
            }

            networkMgr = NetworkManager.Instance;

            if (networkMgr != null)
            {
                // UpdateLobbyType calls into networkMgr, hence the null guard; each activation
                // starts on friends-only.
                UpdateLobbyType(LobbyType.FRIENDS_ONLY);
            }
        }

        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();
            selectButton.Button.interactable = CanSelectLobby;

            if (NetworkManager.Instance == null)
            {
                OnlineErrorScreen.ShowOnlineError("Error! Network manager is not available!");
            }
        }

        public override void DeactivateScreen()
        {
            base.DeactivateScreen();

            // Unregister events
            var nwMgr = NetworkManager.Instance;
            if (nwMgr != null)
            {
                nwMgr.AvailableLobbyListUpdated -= OnLobbyListUpdated;

                if (nwMgr.Lobby != null)
                {
                    nwMgr.Lobby.EnterLobbyEvent -= OnEnteredLobby;
                }
            }
        }

        protected override void UpdateScreenInputs()
        {
            // Debounce: nothing is read until the press cooldown has passed and at least 0.25 s
            // have gone by since the last scroll step.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                return;
            }

            if (inputs.bPressed)
            {
                FakeButtonClick(backButton.Button);
                timeSinceLastPress = 0.0f;
            }

            // While a join is pending only the back button responds.
            if (state != State.JoiningLobby)
            {
                if (inputs.aPressed && CanSelectLobby)
                {
                    FakeButtonClick(selectButton.Button);
                    timeSinceLastPress = 0.0f;
                }
                else if (inputs.xPressed)
                {
                    FakeButtonClick(lobbyTypeButton.Button);
                    timeSinceLastPress = 0.0f;
                }

                if (inputs.leftStickVertical < -0.5f || inputs.dpadDown)
                {
                    // Moves only inside the list: with 3 lobbies, index 2 cannot go down because
                    // it is not below Count - 1 = 2, and index -1 never moves.
                    if (lobbyIndex >= 0 && lobbyIndex < availableLobbies.Count - 1)
                    {
                        ++lobbyIndex;
                        UpdateShownLobbies();
                        timeSinceLastMove = 0.0f;
                    }
                }
                else if (inputs.leftStickVertical > 0.5f || inputs.dpadUp)
                {
                    if (lobbyIndex > 0)
                    {
                        --lobbyIndex;
                        UpdateShownLobbies();
                        timeSinceLastMove = 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Clamps the selection into the list and fills the labels so that the selected lobby sits
        /// in the middle label.
        /// </summary>
        private void UpdateShownLobbies()
        {
            if (availableLobbies.Count > 0)
            {
                // The first list to arrive selects its first entry.
                if (lobbyIndex < 0)
                {
                    lobbyIndex = 0;
                }
                else if (lobbyIndex >= availableLobbies.Count)
                {
                    lobbyIndex = availableLobbies.Count - 1;
                }

                int labelCount = lobbyNameLabels.Length;
                // With 5 labels and lobbyIndex 3, labelStart = 3 - 2 = 1, so labels 0..4 show
                // lobbies 1..5 and the selection lands in label 2.
                int labelStart = lobbyIndex - labelCount / 2;

                for (int i = 0; i < labelCount; ++i)
                {
                    int availableLobbyIndex = i + labelStart;
                    // Slots before the start or past the end of the list are blanked; for example,
                    // at index 0 with 5 labels the first two labels are empty.
                    if (availableLobbyIndex < 0 || availableLobbyIndex >= availableLobbies.Count)
                    {
                        lobbyNameLabels[i].text = "";
                    }
                    else
                    {
                        lobbyNameLabels[i].text = availableLobbies[availableLobbyIndex];
                    }
                }
            }
            else
            {
                // Resetting to -1 makes CanSelectLobby false until a new list arrives.
                lobbyIndex = -1;
                for (int i = 0; i < lobbyNameLabels.Length; ++i)
                {
                    lobbyNameLabels[i].text = "";
                }
            }
        }

        private void UpdateLobbyType(LobbyType lobbyType)
        {
            this.lobbyType = lobbyType;
            // Cleared before the refresh so names of the previous type are not shown while the new
            // list is awaited.
            availableLobbies.Clear();
            networkMgr.RefreshAvailableLobbies(lobbyType);
            waitingLabel.gameObject.SetActive(networkMgr.IsWaitingForListOfLobbies);
            // With the list just cleared, this blanks every label and sets lobbyIndex to -1.
            UpdateShownLobbies();

            string lobbyTypeName;
            // Any type other than FRIENDS_ONLY is labelled as public.
            if (lobbyType == LobbyType.FRIENDS_ONLY)
            {
                lobbyTypeName = LocManager.Get("FRIENDS_ONLY");
            }
            else
            {
                lobbyTypeName = LocManager.Get("PUBLIC");
            }

            for (int i = 0; i < lobbyTypeLabels.Length; ++i)
            {
                lobbyTypeLabels[i].text = lobbyTypeName;
            }
        }

        public void OnGoBackToMenu()
        {
            manager.PlayCancelSound();
            manager.ChangeScreen(MenuScreenType.OnlineMainMenu);
        }

        public void OnSelectLobby()
        {
            // If we're already joining, we shouldn't be able to select another lobby
            if (state == State.JoiningLobby)
            {
                return;
            }

            // lobbyIndex is applied to the network manager's LobbyInfo list, not to the name list.
            List<LobbyInfo> lobbies = networkMgr.AvailableLobbies;
            if (lobbyIndex >= 0 && lobbyIndex < lobbies.Count)
            {
                LobbyInfo lobby = lobbies[lobbyIndex];
                Lobby joinedLobby = networkMgr.JoinLobby(lobby);
                // A null result means the join could not start: the error sound plays and the
                // state stays as it was.
                if (joinedLobby != null)
                {
                    joinedLobby.AutoAcceptP2PConnections = true;
                    manager.PlayAcceptSound();
                    state = State.JoiningLobby;
                    joiningLobbyLabel.gameObject.SetActive(true);
                    waitingLabel.gameObject.SetActive(false);
                    // Removed again in DeactivateScreen through networkMgr.Lobby.
                    joinedLobby.EnterLobbyEvent += this.OnEnteredLobby;
                }
                else
                {
                    manager.PlayErrorSound();
                }
            }
            else
            {
                manager.PlayErrorSound();
            }
        }

        /// <summary>
        /// Toggles between the two types; any value other than FRIENDS_ONLY switches to
        /// friends-only.
        /// </summary>
        public void OnChangeLobbyType()
        {
            if (lobbyType == LobbyType.FRIENDS_ONLY)
            {
                UpdateLobbyType(LobbyType.PUBLIC);
            }
            else
            {
                UpdateLobbyType(LobbyType.FRIENDS_ONLY);
            }
        }

        /// <summary>
        /// Handler for AvailableLobbyListUpdated; rebuilds the names, skipping null entries.
        /// </summary>
        public void OnLobbyListUpdated()
        {
            waitingLabel.gameObject.SetActive(false);
            availableLobbies.Clear();

            List<LobbyInfo> lobbies = networkMgr.AvailableLobbies;
            for (int i = 0; i < lobbies.Count; ++i)
            {
                LobbyInfo lobby = lobbies[i];
                if (lobby != null)
                {
                    availableLobbies.Add(lobby.Name);
                }
            }

            UpdateShownLobbies();

            // Only the initial waiting state advances, so a pending join is not overwritten by a
            // late list.
            if (state == State.ReceivingLobbyList)
            {
                state = State.Idle;
            }

            selectButton.Button.interactable = CanSelectLobby;
        }

        /// <summary>
        /// Handler for the joined lobby's EnterLobbyEvent; success reports whether entry completed.
        /// </summary>
        public void OnEnteredLobby(bool success)
        {
            if (success)
            {
                networkMgr.Lobby.RefreshPlayersInLobby();

                manager.ChangeScreen(MenuScreenType.OnlineInLobbyScreen);
            }
            else
            {
                Logger.LogFormat(LogChannels.Menus, "Error entering lobby. Success = {0}", success);

                OnlineErrorScreen.ShowOnlineError(networkMgr.LastError);
            }
        }
    }
}
