using Steamworks;

namespace Shared.Networking
{
    // A lobby that can be joined: found in a lobby list or named in an invitation
    public class LobbyInfo
    {
        private readonly CSteamID steamID;
        private readonly string name;

        public string Name
        {
            get { return name; }
        }

        internal CSteamID SteamID
        {
            get { return steamID; }
        }

        internal LobbyInfo(CSteamID steamID, string name)
        {
            this.steamID = steamID;
            this.name = name;
        }
    }
}
