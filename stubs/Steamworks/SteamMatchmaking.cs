// Stand-in for Steamworks.NET's SteamMatchmaking (the Steam client is not shipped; see README).
namespace Steamworks
{
    // Results come as callbacks: LobbyCreated_t and LobbyEnter_t, LobbyMatchList_t, LobbyDataUpdate_t, LobbyChatUpdate_t
    public static class SteamMatchmaking
    {

        // Every user on this machine is everyone's friend, so the lobby type changes nothing
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            SteamAPI.Client.CreateLobby(cMaxMembers);
            return new SteamAPICall_t();
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamAPI.Client.JoinLobby(steamIDLobby);
            return new SteamAPICall_t();
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            SteamAPI.Client.LeaveLobby(steamIDLobby);
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            SteamAPI.Client.AddListFilter(pchKeyToMatch, pchValueToMatch);
        }

        public static SteamAPICall_t RequestLobbyList()
        {
            SteamAPI.Client.RequestLobbyList();
            return new SteamAPICall_t();
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            return SteamAPI.Client.GetListedLobby(iLobby);
        }

        // "" when the key is not set or the lobby is neither joined nor listed
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            LobbyState lobby = SteamAPI.Client.FindLobby(steamIDLobby);
            string value;
            return lobby != null && lobby.data.TryGetValue(pchKey, out value) ? value : "";
        }

        // Only the owner sets lobby data
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            return SteamAPI.Client.SetLobbyData(steamIDLobby, pchKey, pchValue);
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            return SteamAPI.Client.IsMember(steamIDLobby.m_SteamID) ? SteamAPI.Client.FindLobby(steamIDLobby).members.Count : 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            LobbyState lobby = SteamAPI.Client.FindLobby(steamIDLobby);
            return lobby != null && iMember >= 0 && iMember < lobby.members.Count ? new CSteamID(lobby.members[iMember].id) : CSteamID.Nil;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            LobbyState lobby = SteamAPI.Client.FindLobby(steamIDLobby);
            return lobby != null ? new CSteamID(lobby.owner) : CSteamID.Nil;
        }

        // Each member sets its own data
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            SteamAPI.Client.SetMemberData(steamIDLobby, pchKey, pchValue);
        }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
        {
            LobbyState lobby = SteamAPI.Client.FindLobby(steamIDLobby);
            LobbyState.Member member = lobby?.Find(steamIDUser.m_SteamID);
            string value;
            return member != null && member.data.TryGetValue(pchKey, out value) ? value : "";
        }
    }
}
