/*
 * Announces a game event to other players, carrying the event type, a player index and a race time
 * on top of the common tick and game time. It uses the base class's serializer-driven byte
 * encoding.
 */
using Shared;
using Shared.Serialization;

namespace Online
{
    public class MsgGameEvent : BaseOnlineMessage
    {
        // The event that occurred
        public OnlineGameEventType eventType;

        // The player that index from whom we received the message
        public int playerIndex;

        public float raceTime;

        public override MessageType Type
        {
            get
            {
                return MessageType.GameEvent;
            }
        }

        public MsgGameEvent()
        {

        }

        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            this.SerializeBaseMsgAttribs(serializer);
            // The enum travels as its int value, so reordering the OnlineGameEventType members
            // changes how existing messages are read.
            serializer.Serialize("eventType", (int)eventType);
            serializer.Serialize("playerIndex", playerIndex);
            serializer.Serialize("raceTime", raceTime);

            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = this.DeserializeBaseMsgAttribs(deserializer);
            // Passes through an int local because the deserializer fills an int by ref.
            int e = (int)eventType;
            success &= deserializer.Deserialize("eventType", ref e);
            eventType = (OnlineGameEventType)e;
            success &= deserializer.Deserialize("playerIndex", ref playerIndex);
            success &= deserializer.Deserialize("raceTime", ref raceTime);
            return success;
        }

        public override string ToString()
        {
            return string.Format("Game Event Message for {0} (sent at {1} - gameTime = {2})", eventType, ticksSinceStart, gameTime);
        }
    }
}
