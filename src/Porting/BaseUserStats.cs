using Shared.Serialization;
using Steamworks;

namespace Porting
{
    // Lifetime statistics of the user, saved with the user and mirrored to the platform's stats.
    public abstract class BaseUserStats : ISerializable
    {
        // Set when the stats changed since they were last saved
        protected bool dirty;

        // Takes the platform's values where they are ahead of the saved ones
        public abstract void UpdateStatsFromSteam();

        // Sends the values to the platform
        public abstract void UpdateSteamStats();

        public abstract void Serialize(IBasicSerializer serializer, string attribName);

        public abstract bool Deserialize(IBasicDeserializer deserializer);

        // Saving the user saves the stats (the game's Serialize sends them to the platform), then the platform
        // stores what it was sent
        void ISerializable.Serialize(IBasicSerializer serializer, string attribName)
        {
            Serialize(serializer, attribName);
            if (SteamManager.Initialized)
            {
                SteamUserStats.StoreStats();
            }
        }
    }
}
