using System.Globalization;
using Shared.Inputs;
using Steamworks;

namespace Shared.Networking
{
    // One member of a lobby. Its data ("Vehicle", "Paintjob", "IsReady") is the Steam member data, kept as text
    // so that a value written as a bool can be read as an int and the other way round; only the local player's
    // data can be written.
    public class NetworkPlayer
    {
        private readonly Lobby lobby;
        private readonly CSteamID steamID;

        internal NetworkPlayer(Lobby lobby, CSteamID steamID)
        {
            this.lobby = lobby;
            this.steamID = steamID;
        }

        internal CSteamID SteamID
        {
            get { return steamID; }
        }

        public string ID
        {
            get { return steamID.ToString(); }
        }

        public string Name
        {
            get { return SteamFriends.GetFriendPersonaName(steamID); }
        }

        public NetworkPlayerType Type
        {
            get { return steamID == SteamUser.GetSteamID() ? NetworkPlayerType.Local : NetworkPlayerType.Remote; }
        }

        public InputType InputType
        {
            get { return Type == NetworkPlayerType.Local ? InputType.Local : InputType.RemotePlayer; }
        }

        public bool IsLobbyOwner
        {
            get { return lobby.IsOwner(steamID); }
        }

        // Set once the player answered this game's connection request, or this game accepted the player's
        public bool P2PConnectionOpen { get; internal set; }

        public bool SetPlayerData(string key, string value)
        {
            return Type == NetworkPlayerType.Local && lobby.SetMemberData(key, value);
        }

        public bool SetPlayerData(string key, int value)
        {
            return SetPlayerData(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool SetPlayerData(string key, bool value)
        {
            return SetPlayerData(key, value ? "1" : "0");
        }

        // False (and the value unchanged) when the player has no such data
        public bool GetPlayerData(string key, ref string value)
        {
            string data = lobby.GetMemberData(steamID, key);
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            value = data;
            return true;
        }

        public bool GetPlayerData(string key, ref int value)
        {
            string data = "";
            int number;
            if (!GetPlayerData(key, ref data) || !int.TryParse(data, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }

            value = number;
            return true;
        }

        public bool GetPlayerData(string key, ref bool value)
        {
            int number = 0;
            if (!GetPlayerData(key, ref number))
            {
                return false;
            }

            value = number != 0;
            return true;
        }
    }
}
