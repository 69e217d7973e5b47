/*
 * Carries a test ping that the receiver is meant to echo back with ack set. It is written and read
 * only through the named serializer, as one object holding ack, id and playerIndex, with no base
 * message attributes.
 */
using Shared.Serialization;

namespace Online
{
    // Ping message. This is just sent for testing purposes. The receiver should just ack it back.
    public class MsgPing : BaseOnlineMessage
    {
        public override MessageType Type { get { return MessageType.Ping; } }

        /// <summary>
        /// Both id and playerIndex start at -1, so a ping built with the parameterless constructor
        /// and never filled reports -1 for each.
        /// </summary>
        public int id = -1;
        public int playerIndex = -1;
        public bool ack = false;

        public MsgPing() {}

        public MsgPing(int id, int playerIndex)
        {
            this.id = id;
            this.playerIndex = playerIndex;
        }

        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            serializer.Serialize("ack", ack);
            serializer.Serialize("id", id);
            serializer.Serialize("playerIndex", playerIndex);
            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = true;
            success &= deserializer.Deserialize("ack", ref ack);
            success &= deserializer.Deserialize("id", ref id);
            success &= deserializer.Deserialize("playerIndex", ref playerIndex);
            return success;
        }

        public override string ToString()
        {
            return string.Format("Ping message. Player = {0}, Id = {1}, Ack = {2}", playerIndex, id, ack);
        }
    }
}
