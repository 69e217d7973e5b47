using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;

namespace Shared.Networking
{
    // The Steam lobby this game created or joined. Steam answers asynchronously, so until the lobby is entered
    // the data written to it (and to the local player) is kept here and sent once inside; the local player is
    // among the Players from the start.
    public class Lobby
    {
        public enum LobbyType
        {
            FRIENDS_ONLY,
            PUBLIC,
        }

        public enum LobbyStateType
        {
            Creating,
            Joining,
            InLobby,
            Left,
            Failed,
        }

        private readonly NetworkManager manager;
        private CSteamID steamID;
        private LobbyStateType state;
        private readonly List<NetworkPlayer> players = new List<NetworkPlayer>();
        private readonly Dictionary<ulong, NetworkPlayer> knownPlayers = new Dictionary<ulong, NetworkPlayer>();
        private readonly Dictionary<string, string> pendingLobbyData = new Dictionary<string, string>();
        private readonly Dictionary<string, string> pendingMemberData = new Dictionary<string, string>();

        public event Action<bool> LobbyCreationFinished;
        public event Action<bool> EnterLobbyEvent;
        public event Action<Lobby> LeftLobbyEvent;
        public event Action<Lobby> LobbyDataUpdated;
        public event Action<Lobby> LobbyMembersChanged;

        internal Lobby(NetworkManager manager, LobbyStateType state, CSteamID steamID)
        {
            this.manager = manager;
            this.state = state;
            this.steamID = steamID;
        }

        internal CSteamID SteamID
        {
            get { return steamID; }
        }

        // Accepts the P2P sessions its members ask for without asking the game
        public bool AutoAcceptP2PConnections { get; set; }

        public LobbyStateType LobbyState
        {
            get { return state; }
        }

        public bool IsValid
        {
            get { return state == LobbyStateType.InLobby; }
        }

        public List<NetworkPlayer> Players
        {
            get { return players; }
        }

        public void AddLocalPlayer()
        {
            NetworkPlayer local = GetPlayer(SteamUser.GetSteamID());
            if (!players.Contains(local))
            {
                players.Add(local);
            }
        }

        // Members in the order they joined
        public void RefreshPlayersInLobby()
        {
            if (state != LobbyStateType.InLobby)
            {
                return;
            }

            players.Clear();
            int count = SteamMatchmaking.GetNumLobbyMembers(steamID);
            for (int i = 0; i < count; ++i)
            {
                players.Add(GetPlayer(SteamMatchmaking.GetLobbyMemberByIndex(steamID, i)));
            }
        }

        public NetworkPlayer FindPlayerInLobby(string id)
        {
            return players.Find(p => p.ID == id);
        }

        // The same NetworkPlayer for a user all along, also after the user left
        internal NetworkPlayer GetPlayer(CSteamID user)
        {
            NetworkPlayer player;
            if (!knownPlayers.TryGetValue(user.m_SteamID, out player))
            {
                player = new NetworkPlayer(this, user);
                knownPlayers[user.m_SteamID] = player;
            }
            return player;
        }

        internal bool IsOwner(CSteamID user)
        {
            if (state == LobbyStateType.Creating)
            {
                return user == SteamUser.GetSteamID();
            }
            return SteamMatchmaking.GetLobbyOwner(steamID) == user;
        }

        public void LeaveLobby()
        {
            if (state == LobbyStateType.Left)
            {
                return;
            }

            if (steamID.IsValid())
            {
                SteamMatchmaking.LeaveLobby(steamID);
            }
            Close();
        }

        public void SetLobbyData(string key, string value)
        {
            if (state == LobbyStateType.Creating)
            {
                pendingLobbyData[key] = value;
            }
            else
            {
                SteamMatchmaking.SetLobbyData(steamID, key, value);
            }
        }

        public void SetLobbyData(string key, int value)
        {
            SetLobbyData(key, value.ToString(CultureInfo.InvariantCulture));
        }

        // False (and the value unchanged) when the lobby has no such data
        public bool GetLobbyData(string key, ref string value)
        {
            string data;
            if (state == LobbyStateType.Creating)
            {
                pendingLobbyData.TryGetValue(key, out data);
            }
            else
            {
                data = SteamMatchmaking.GetLobbyData(steamID, key);
            }

            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            value = data;
            return true;
        }

        public bool GetLobbyData(string key, ref int value)
        {
            string data = "";
            int number;
            if (!GetLobbyData(key, ref data) || !int.TryParse(data, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }

            value = number;
            return true;
        }

        internal bool SetMemberData(string key, string value)
        {
            if (state == LobbyStateType.InLobby)
            {
                SteamMatchmaking.SetLobbyMemberData(steamID, key, value);
                return true;
            }

            if (state == LobbyStateType.Creating || state == LobbyStateType.Joining)
            {
                pendingMemberData[key] = value;
                return true;
            }
            return false;
        }

        internal string GetMemberData(CSteamID user, string key)
        {
            string data = "";
            if (state == LobbyStateType.InLobby)
            {
                data = SteamMatchmaking.GetLobbyMemberData(steamID, user, key);
            }
            else if (user == SteamUser.GetSteamID())
            {
                pendingMemberData.TryGetValue(key, out data);
            }
            return data;
        }

        internal void OnCreated(CSteamID lobbyID)
        {
            steamID = lobbyID;
        }

        // Steam's answer to creating or joining
        internal void OnEntered(bool success)
        {
            bool created = state == LobbyStateType.Creating;
            if (success)
            {
                state = LobbyStateType.InLobby;
                foreach (KeyValuePair<string, string> data in pendingLobbyData)
                {
                    SteamMatchmaking.SetLobbyData(steamID, data.Key, data.Value);
                }
                foreach (KeyValuePair<string, string> data in pendingMemberData)
                {
                    SteamMatchmaking.SetLobbyMemberData(steamID, data.Key, data.Value);
                }
                pendingLobbyData.Clear();
                pendingMemberData.Clear();
                RefreshPlayersInLobby();
            }
            else
            {
                state = LobbyStateType.Failed;
                manager.ForgetLobby(this);
            }

            if (created)
            {
                LobbyCreationFinished?.Invoke(success);
            }
            else
            {
                EnterLobbyEvent?.Invoke(success);
            }
        }

        internal void OnDataUpdated()
        {
            LobbyDataUpdated?.Invoke(this);
        }

        internal void OnMembersChanged()
        {
            RefreshPlayersInLobby();
            LobbyMembersChanged?.Invoke(this);
        }

        // Left on purpose or because the connection to Steam was lost
        internal void Close()
        {
            state = LobbyStateType.Left;
            manager.ForgetLobby(this);
            LeftLobbyEvent?.Invoke(this);
        }
    }
}
