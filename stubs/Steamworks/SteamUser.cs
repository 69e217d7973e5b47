// Stand-in for Steamworks.NET's SteamUser and SteamFriends (the Steam client is not shipped; see README).
namespace Steamworks
{
    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            return SteamAPI.Client.user;
        }

        // Connected to the Steam servers (here: to the loopback hub)
        public static bool BLoggedOn()
        {
            return SteamAPI.Client.LoggedOn;
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            return SteamAPI.Client.name;
        }

        // Names of the users met in lobbies and invitations
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return SteamAPI.Client.GetFriendName(steamIDFriend);
        }

        // The overlay opens on the invite dialog; with no one to choose from, every user on this machine is
        // invited, and the overlay closes again
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            CallbackQueue.Post(new GameOverlayActivated_t { m_bActive = 1 });
            SteamAPI.Client.InviteToLobby(steamIDLobby);
            CallbackQueue.Post(new GameOverlayActivated_t { m_bActive = 0 });
        }
    }
}
