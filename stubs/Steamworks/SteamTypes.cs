// Stand-in for Steamworks.NET's types (ids, enums, callback structs) (the Steam client is not shipped; see README).
namespace Steamworks
{
    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public bool IsValid()
        {
            return m_SteamID != 0;
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public override bool Equals(object other)
        {
            return other is CSteamID && Equals((CSteamID)other);
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public override string ToString()
        {
            return m_SteamID.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool operator ==(CSteamID x, CSteamID y)
        {
            return x.m_SteamID == y.m_SteamID;
        }

        public static bool operator !=(CSteamID x, CSteamID y)
        {
            return x.m_SteamID != y.m_SteamID;
        }
    }

    public struct SteamAPICall_t
    {
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
    }

    public enum ELobbyType
    {
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqual = 0,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
    }

    public enum EP2PSend
    {
        k_EP2PSendReliable = 2,
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public struct P2PSessionConnectFail_t
    {
        public CSteamID m_steamIDRemote;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    public struct SteamServersDisconnected_t
    {
    }
}
