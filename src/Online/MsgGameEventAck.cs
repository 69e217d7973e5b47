/*
 * Acknowledges a game event, echoing the event type and player index alongside the common tick and
 * game time. It has no race time and uses the base class's serializer-driven byte encoding.
 */
using Shared;
using Shared.Serialization;

namespace Online
{
    public class MsgGameEventAck : BaseOnlineMessage
    {
        // The event that occurred
        public OnlineGameEventType eventType;

        // The player from whom we received the message
        public int playerIndex;

        public override MessageType Type
        {
            get
            {
                return MessageType.AcknowledgeGameEvent;
            }
        }

        public MsgGameEventAck()
        {

        }

        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            this.SerializeBaseMsgAttribs(serializer);
            // The event type is written as its int value under the same field names as
            // MsgGameEvent, and Deserialize reads those names back.
            serializer.Serialize("eventType", (int)eventType);
            serializer.Serialize("playerIndex", playerIndex);

            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = this.DeserializeBaseMsgAttribs(deserializer);
            int e = (int)eventType;
            success &= deserializer.Deserialize("eventType", ref e);
            eventType = (OnlineGameEventType)e;
            success &= deserializer.Deserialize("playerIndex", ref playerIndex);
            return success;
        }

        public override string ToString()
        {
            return string.Format("Ack Game Event Message for {0} from player {1} (sent at {2} - gameTime = {3})", eventType, playerIndex, ticksSinceStart, gameTime);
        }
    }
}
