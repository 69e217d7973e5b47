/*
 * Acknowledges a vehicle event by echoing its eventType, playerIndex and id, in two encodings. One
 * is the named serializer path through Serialize and Deserialize. The other is a compact binary
 * path through ToByteArray and FromByteArray, which reuses one preallocated buffer. The binary
 * layout is a type byte, ticksSinceStart, gameTime, the event type and player index as single
 * bytes, then the id, and FromByteArray must read them in that exact order.
 */
using System;
using Shared.Serialization;
using UnityEngine;

namespace Online
{
    // Acks a vehicle event
    public class MsgVehicleEventAck : BaseOnlineMessage
    {
        public override MessageType Type { get { return MessageType.VehicleEventAck; } }
        public const int MaxMessageSize = 128;
        public OnlineVehicleEventType eventType;
        public int playerIndex = -1;
        public short id;
        private byte[] msgBuffer = new byte[MaxMessageSize];         // Message buffer is pre-allocated to avoid garbage collection.

        public MsgVehicleEventAck() {}

        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            SerializeBaseMsgAttribs(serializer);

            serializer.Serialize("eventType", (int)eventType);
            serializer.Serialize("playerIndex", playerIndex);
            serializer.Serialize("id", id);

            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = DeserializeBaseMsgAttribs(deserializer);

            int eTemp = (int)eventType;
            success &= deserializer.Deserialize("eventType", ref eTemp);
            eventType = (OnlineVehicleEventType)eTemp;

            success &= deserializer.Deserialize("playerIndex", ref playerIndex);
            success &= deserializer.Deserialize("id", ref id);

            return success;
        }

        /// <summary>
        /// The returned msg is the shared msgBuffer itself, only its first msgSize bytes are
        /// meaningful, and the next call overwrites it. Example: 1 type byte + 4 bytes of int ticks
        /// + 4 bytes of float game time + 1 event byte + 1 player byte + 2 bytes of short id gives
        /// msgSize 13.
        /// </summary>
        protected override bool ToByteArray(out byte[] msg, out uint msgSize)
        {
            uint index = 0;

            // Add message type to message:
            msgBuffer[index] = (byte)Type;
            ++index;

            // Add common values
            byte[] tAByte = BitConverter.GetBytes(ticksSinceStart);
            AddByteArrayToMessage(msgBuffer, tAByte, ref index);

            byte[] gTByte = BitConverter.GetBytes(gameTime);
            AddByteArrayToMessage(msgBuffer, gTByte, ref index);

            // Shortened these to byte to save bandwidth as this is non time sensitive event
            byte eventTypeVal = (byte)eventType;
            // Casting to byte keeps only the low 8 bits, so event types and player indices
            // round-trip only for values 0 to 255.
            byte playerIndexVal = (byte)playerIndex;

            msgBuffer[index++] = eventTypeVal;
            msgBuffer[index++] = playerIndexVal;

            byte[] idByte = BitConverter.GetBytes(id);
            AddByteArrayToMessage(msgBuffer, idByte, ref index);

            msg = msgBuffer;
            msgSize = index;

            return true;
        }

        protected override bool FromByteArray(byte[] msg, uint size)
        {
            byte msgId = (byte)Type;
            // A buffer whose first byte names a different message type is rejected before any
            // field is read, leaving this message unchanged.
            if (msg[0] != msgId)
            {
                return false;
            }

            // Message type check passed
            int index = 1;
            bool success = true;

            success &= GetIntFromByteArray(msg, size, ref index, ref ticksSinceStart);
            success &= GetFloatFromByteArray(msg, size, ref index, ref gameTime);

            eventType = (OnlineVehicleEventType)msg[index];
            ++index;

            playerIndex = msg[index];
            ++index;

            success &= GetShortFromByteArray(msg, size, ref index, ref id);

            return success;
        }

        public override string ToString()
        {
            return string.Format("Vehicle Event Ack message. ({0}/{1:0.00}) event: {2} player index: {3}, id = {4}", ticksSinceStart, gameTime, eventType, playerIndex, id);
        }
    }
}
