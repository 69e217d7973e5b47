using Shared.Serialization;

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
    }
}
