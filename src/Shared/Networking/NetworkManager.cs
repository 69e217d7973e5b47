using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Shared.Networking
{
    // The game's online layer over Steam: one lobby at a time, the list of lobbies to join, invitations, and
    // peer-to-peer messages with the lobby's members. Game messages travel on channel 0. Channel 1 carries the
    // connection handshake: RequestP2PConnection sends a request, which the other side reads once it has
    // accepted the Steam session (by itself for lobby members when AutoAcceptP2PConnections is on, otherwise
    // through P2PConnectionRequest) and answers with an accept that raises P2PConnectionAccepted here.
    public class NetworkManager : MonoBehaviour
    {
        private const int MessageChannel = 0;
        private const int ControlChannel = 1;
        private const byte ConnectionRequest = 1;
        private const byte ConnectionAccept = 2;

        // Lobby data this layer writes: the name shown in lobby lists and the type searched for
        private const string LobbyNameKey = "LobbyName";
        private const string LobbyTypeKey = "LobbyType";

        private const string NotConnectedError = "Not connected to Steam";

        private static NetworkManager instance;

        private Lobby lobby;
        private readonly List<LobbyInfo> availableLobbies = new List<LobbyInfo>();
        private bool waitingForLobbies;
        private string lastError = "";
        private LobbyInfo lastInvite;
        private bool errorPending;
        private readonly List<IDisposable> callbacks = new List<IDisposable>();

        public event Action AvailableLobbyListUpdated;
        public event Action ConnectionLost;
        public event Action ErrorInLobbyOrNetworkManager;
        public event Action<NetworkPlayer> P2PConnectionRequest;
        public event Action<NetworkPlayer> P2PConnectionAccepted;
        public event Action<NetworkPlayer> P2PConnectionFailed;
        public event Action<NetworkPlayer, byte[], uint> P2PMessageReceived;

        public static NetworkManager Instance
        {
            get { return instance; }
        }

        public Lobby Lobby
        {
            get { return lobby; }
        }

        public List<LobbyInfo> AvailableLobbies
        {
            get { return availableLobbies; }
        }

        public bool IsWaitingForListOfLobbies
        {
            get { return waitingForLobbies; }
        }

        public string LastError
        {
            get { return lastError; }
        }

        // The latest lobby invitation not accepted yet
        public LobbyInfo LastInvite
        {
            get { return lastInvite; }
        }

        // One manager for the whole game, kept across scenes
        public static void Create()
        {
            if (instance != null)
            {
                return;
            }

            GameObject go = new GameObject("NetworkManager");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NetworkManager>();
            instance.RegisterCallbacks();
        }

        private void RegisterCallbacks()
        {
            if (!SteamManager.Initialized)
            {
                lastError = "Steam is not running";
                return;
            }

            callbacks.Add(Callback<LobbyCreated_t>.Create(OnLobbyCreated));
            callbacks.Add(Callback<LobbyEnter_t>.Create(OnLobbyEnter));
            callbacks.Add(Callback<LobbyMatchList_t>.Create(OnLobbyMatchList));
            callbacks.Add(Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate));
            callbacks.Add(Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate));
            callbacks.Add(Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest));
            callbacks.Add(Callback<P2PSessionConnectFail_t>.Create(OnP2PSessionConnectFail));
            callbacks.Add(Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested));
            callbacks.Add(Callback<SteamServersDisconnected_t>.Create(OnSteamServersDisconnected));
        }

        private void OnDestroy()
        {
            foreach (IDisposable callback in callbacks)
            {
                callback.Dispose();
            }

            if (instance == this)
            {
                instance = null;
            }
        }

        private void Update()
        {
            if (errorPending)
            {
                errorPending = false;
                ErrorInLobbyOrNetworkManager?.Invoke();
            }

            if (callbacks.Count > 0)
            {
                ReadPackets(ControlChannel);
                ReadPackets(MessageChannel);
            }
        }

        private bool CheckOnline()
        {
            if (callbacks.Count > 0 && SteamUser.BLoggedOn())
            {
                return true;
            }

            lastError = NotConnectedError;
            return false;
        }

        // Lobbies

        public Lobby CreateLobby(Lobby.LobbyType type, int maxPlayers)
        {
            if (!CheckOnline())
            {
                return null;
            }

            LeaveCurrentLobby();
            lastError = "";
            lobby = new Lobby(this, Lobby.LobbyStateType.Creating, CSteamID.Nil);
            lobby.AddLocalPlayer();
            lobby.SetLobbyData(LobbyNameKey, SteamFriends.GetPersonaName());
            lobby.SetLobbyData(LobbyTypeKey, type.ToString());

            ELobbyType steamType = type == Lobby.LobbyType.PUBLIC ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly;
            SteamMatchmaking.CreateLobby(steamType, maxPlayers);
            return lobby;
        }

        public Lobby JoinLobby(LobbyInfo lobbyInfo)
        {
            if (!CheckOnline())
            {
                return null;
            }

            LeaveCurrentLobby();
            lastError = "";
            lobby = new Lobby(this, Lobby.LobbyStateType.Joining, lobbyInfo.SteamID);
            lobby.AddLocalPlayer();
            SteamMatchmaking.JoinLobby(lobbyInfo.SteamID);
            return lobby;
        }

        public void LeaveCurrentLobby()
        {
            if (lobby != null)
            {
                lobby.LeaveLobby();
            }
        }

        internal void ForgetLobby(Lobby oldLobby)
        {
            if (lobby == oldLobby)
            {
                lobby = null;
            }
        }

        public NetworkPlayer GetLocalPlayer(Lobby inLobby)
        {
            if (inLobby == null)
            {
                return null;
            }
            return inLobby.Players.Find(p => p.Type == NetworkPlayerType.Local);
        }

        public void RefreshAvailableLobbies(Lobby.LobbyType type)
        {
            availableLobbies.Clear();
            if (!CheckOnline())
            {
                waitingForLobbies = false;
                errorPending = true;
                return;
            }

            waitingForLobbies = true;
            SteamMatchmaking.AddRequestLobbyListStringFilter(LobbyTypeKey, type.ToString(), ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.RequestLobbyList();
        }

        public bool AcceptLastInvite()
        {
            if (lastInvite == null)
            {
                return false;
            }

            LobbyInfo invite = lastInvite;
            lastInvite = null;
            return JoinLobby(invite) != null;
        }

        // Steam's overlay, open on the dialog that invites friends to the current lobby
        public void ShowInviteHUD()
        {
            if (lobby != null && lobby.IsValid)
            {
                SteamFriends.ActivateGameOverlayInviteDialog(lobby.SteamID);
            }
        }

        private void OnLobbyCreated(LobbyCreated_t param)
        {
            CSteamID lobbyID = new CSteamID(param.m_ulSteamIDLobby);
            if (lobby == null || lobby.LobbyState != Lobby.LobbyStateType.Creating)
            {
                // Created for a lobby given up meanwhile
                if (param.m_eResult == EResult.k_EResultOK)
                {
                    SteamMatchmaking.LeaveLobby(lobbyID);
                }
                return;
            }

            if (param.m_eResult == EResult.k_EResultOK)
            {
                lobby.OnCreated(lobbyID);
            }
            else
            {
                lastError = "Could not create the lobby (" + param.m_eResult + ")";
                lobby.OnEntered(false);
            }
        }

        private void OnLobbyEnter(LobbyEnter_t param)
        {
            CSteamID lobbyID = new CSteamID(param.m_ulSteamIDLobby);
            bool success = param.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (lobby == null || lobby.SteamID != lobbyID || lobby.IsValid)
            {
                if (success && (lobby == null || lobby.SteamID != lobbyID))
                {
                    SteamMatchmaking.LeaveLobby(lobbyID);
                }
                return;
            }

            if (!success)
            {
                lastError = "Could not enter the lobby (" + (EChatRoomEnterResponse)param.m_EChatRoomEnterResponse + ")";
            }
            lobby.OnEntered(success);
        }

        private void OnLobbyMatchList(LobbyMatchList_t param)
        {
            waitingForLobbies = false;
            availableLobbies.Clear();
            for (int i = 0; i < param.m_nLobbiesMatching; ++i)
            {
                CSteamID lobbyID = SteamMatchmaking.GetLobbyByIndex(i);
                availableLobbies.Add(new LobbyInfo(lobbyID, SteamMatchmaking.GetLobbyData(lobbyID, LobbyNameKey)));
            }
            AvailableLobbyListUpdated?.Invoke();
        }

        private void OnLobbyDataUpdate(LobbyDataUpdate_t param)
        {
            if (lobby != null && lobby.IsValid && lobby.SteamID.m_SteamID == param.m_ulSteamIDLobby)
            {
                lobby.OnDataUpdated();
            }
        }

        private void OnLobbyChatUpdate(LobbyChatUpdate_t param)
        {
            if (lobby != null && lobby.IsValid && lobby.SteamID.m_SteamID == param.m_ulSteamIDLobby)
            {
                lobby.OnMembersChanged();
            }
        }

        // The lobby of a Steam invite the game was started with
        public void ReceiveInvite(ulong lobbyId)
        {
            lastInvite = new LobbyInfo(new CSteamID(lobbyId), "");
        }

        private void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t param)
        {
            lastInvite = new LobbyInfo(param.m_steamIDLobby, SteamFriends.GetFriendPersonaName(param.m_steamIDFriend));
        }

        private void OnSteamServersDisconnected(SteamServersDisconnected_t param)
        {
            lastError = "The connection to Steam was lost";
            if (lobby != null)
            {
                lobby.Close();
            }
            ConnectionLost?.Invoke();
        }

        // Peer to peer

        public bool RequestP2PConnection(NetworkPlayer player)
        {
            return player.Type == NetworkPlayerType.Remote && SendControl(player, ConnectionRequest);
        }

        public bool AcceptP2PConnection(NetworkPlayer player)
        {
            bool accepted = SteamNetworking.AcceptP2PSessionWithUser(player.SteamID);
            if (accepted)
            {
                player.P2PConnectionOpen = true;
            }
            return accepted;
        }

        public void CloseP2PConnection(NetworkPlayer player)
        {
            SteamNetworking.CloseP2PSessionWithUser(player.SteamID);
            player.P2PConnectionOpen = false;
        }

        // Sent reliably and in order; the bytes are copied at once, so the buffer may be reused
        public bool SendP2PMessage(NetworkPlayer to, byte[] msg, uint size)
        {
            return SteamNetworking.SendP2PPacket(to.SteamID, msg, size, EP2PSend.k_EP2PSendReliable, MessageChannel);
        }

        private bool SendControl(NetworkPlayer to, byte control)
        {
            byte[] packet = { control };
            return SteamNetworking.SendP2PPacket(to.SteamID, packet, 1, EP2PSend.k_EP2PSendReliable, ControlChannel);
        }

        // Session requests are answered for the current lobby only
        private void OnP2PSessionRequest(P2PSessionRequest_t param)
        {
            if (lobby == null)
            {
                return;
            }

            NetworkPlayer player = lobby.GetPlayer(param.m_steamIDRemote);
            if (lobby.AutoAcceptP2PConnections && lobby.Players.Contains(player))
            {
                AcceptP2PConnection(player);
            }
            else
            {
                P2PConnectionRequest?.Invoke(player);
            }
        }

        private void OnP2PSessionConnectFail(P2PSessionConnectFail_t param)
        {
            if (lobby != null)
            {
                NetworkPlayer player = lobby.GetPlayer(param.m_steamIDRemote);
                player.P2PConnectionOpen = false;
                P2PConnectionFailed?.Invoke(player);
            }
        }

        private void ReadPackets(int channel)
        {
            uint size;
            while (SteamNetworking.IsP2PPacketAvailable(out size, channel))
            {
                byte[] data = new byte[size];
                CSteamID sender;
                SteamNetworking.ReadP2PPacket(data, size, out size, out sender, channel);
                if (lobby == null)
                {
                    continue;
                }

                NetworkPlayer from = lobby.GetPlayer(sender);
                if (channel == MessageChannel)
                {
                    P2PMessageReceived?.Invoke(from, data, size);
                }
                else if (data[0] == ConnectionRequest)
                {
                    from.P2PConnectionOpen = true;
                    SendControl(from, ConnectionAccept);
                }
                else if (data[0] == ConnectionAccept)
                {
                    from.P2PConnectionOpen = true;
                    P2PConnectionAccepted?.Invoke(from);
                }
            }
        }
    }
}
