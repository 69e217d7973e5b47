// Stand-in for Steamworks.NET's SteamNetworking (the Steam client is not shipped; see README).
namespace Steamworks
{
    // Peer-to-peer packets relayed by the loopback hub: every send type is delivered reliably and in order.
    // A user's packets are held until a session with that user is accepted (P2PSessionRequest_t asks for it);
    // a packet to a user who is not online comes back as P2PSessionConnectFail_t.
    public static class SteamNetworking
    {
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            return SteamAPI.Client.SendPacket(steamIDRemote, pubData, cubData, nChannel);
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            int index = SteamAPI.Client.FindPacket(nChannel);
            pcubMsgSize = index >= 0 ? SteamAPI.Client.PacketSize(index) : 0;
            return index >= 0;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            int index = SteamAPI.Client.FindPacket(nChannel);
            if (index < 0)
            {
                pcubMsgSize = 0;
                psteamIDRemote = CSteamID.Nil;
                return false;
            }
            return SteamAPI.Client.ReadPacket(index, pubDest, cubDest, out pcubMsgSize, out psteamIDRemote);
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            return SteamAPI.Client.AcceptSession(steamIDRemote);
        }

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            return SteamAPI.Client.CloseSession(steamIDRemote);
        }
    }
}
