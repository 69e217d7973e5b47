// Stand-in for Steamworks.NET's SteamAPI (the Steam client is not shipped; see README).
namespace Steamworks
{
    public static class SteamAPI
    {
        internal static LoopbackClient Client { get; private set; }

        // Starts the stand-in client; it is online once it reaches (or starts) the loopback hub
        public static bool Init()
        {
            if (Client == null)
            {
                Client = new LoopbackClient();
                Client.Connect();
            }
            return true;
        }

        public static void RunCallbacks()
        {
            Client.Pump();
            CallbackQueue.RunAll();
        }

        public static void Shutdown()
        {
            if (Client != null)
            {
                Client.Close();
            }
            Client = null;
        }
    }
}
