/*
 * Defines the shared base for peer-to-peer online messages. Every message carries a tick count and
 * a game time, encodes itself as a byte array whose first byte is its MessageType, and is sent
 * through NetworkManager.Instance.SendP2PMessage. On receive, ConvertToMessage reads that first
 * byte, creates the matching subclass and lets it decode the rest of the bytes. By default the
 * payload comes from BinarySerializer driving the subclass's Serialize. Subclasses may instead
 * override ToByteArray and FromByteArray with a hand-packed layout built from the static Add* and
 * Get*FromByteArray helpers.
 */
using System;
using UnityEngine;
using System.Text;
using Object = UnityEngine.Object;
using Shared;
using Shared.Serialization;
using Shared.Networking;

namespace Online
{
    public abstract class BaseOnlineMessage : ISerializable
    {
        /// <summary>
        /// Written as the first byte of every encoded message and checked again on decode, so each
        /// subclass must return a distinct value that ConvertToMessage maps back to that same
        /// subclass.
        /// </summary>
        public abstract MessageType Type { get; }

        // These are common for all messages:
        public int ticksSinceStart;
        public float gameTime;

        public abstract void Serialize(IBasicSerializer serializer, string attribName);
        public abstract bool Deserialize(IBasicDeserializer deserializer);

        /// <summary>
        /// Subclasses call this inside their own StartObject/EndObject pair, so the two common
        /// fields sit in the same object as their own fields; DeserializeBaseMsgAttribs reads back
        /// the same names.
        /// </summary>
        protected virtual void SerializeBaseMsgAttribs(IBasicSerializer serializer)
        {
            serializer.Serialize("ticksSinceStart", ticksSinceStart);
            serializer.Serialize("gameTime", gameTime);
        }

        protected virtual bool DeserializeBaseMsgAttribs(IBasicDeserializer deserializer)
        {
            // The &= keeps reading the remaining fields after a failed read and reports false if
            // any read failed.
            bool success = true;
            success &= deserializer.Deserialize("ticksSinceStart", ref ticksSinceStart);
            success &= deserializer.Deserialize("gameTime", ref gameTime);
            return success;
        }

        protected virtual bool ToByteArray(out byte[] msg, out uint msgSize)
        {
            // The byte array must start with the type of message
            byte[] serializedData;
            // SaveToMemory drives this message's Serialize override, so the payload layout is
            // whatever the subclass writes there.
            BinarySerializer serializer = new BinarySerializer(4096);
            serializer.SaveToMemory(this, out serializedData);

            // The first byte indicated the type of message, the rest of it is the serialized data
            msgSize = (uint)(serializedData.Length + 1);
            // One extra byte goes in front of the payload: a 20-byte payload gives a 21-byte
            // message, with the type at index 0 and the payload at indexes 1 to 20.
            msg = new byte[msgSize];
            msg[0] = (byte)Type;
            Array.Copy(serializedData, 0, msg, 1, serializedData.Length);

            return true;
        }

        /// <summary>
        /// Reads msg[0] without a size check, so callers must pass at least one byte;
        /// ConvertToMessage ensures this by returning early on size 0. A type mismatch returns
        /// false before any field is touched.
        /// </summary>
        protected virtual bool FromByteArray(byte[] msg, uint size)
        {
            // Check if the first byte is the right message type
            byte msgType = (byte)Type;
            if (msg[0] != msgType)
            {
                return false;
            }

            // Desertialize from the rest of the message
            return BinaryDeserializer.LoadFromMemory(this, msg, 1, (int)size - 1);
        }

        /// <summary>
        /// Passes both the buffer and its used length, which matters for subclasses that return a
        /// larger cached buffer. The send is attempted even if encoding reported failure, and the
        /// result is true only if both steps succeed.
        /// </summary>
        public virtual bool SendMessage(NetworkPlayer to)
        {
            // Convert to byte array to send
            byte[] msg;
            uint msgSize;
            bool success = ToByteArray(out msg, out msgSize);
            success &= NetworkManager.Instance.SendP2PMessage(to, msg, msgSize);
            return success;
        }

        /// <summary>
        /// Returns null for an empty buffer and for any type byte that has no case below. When
        /// decoding fails, the warning is logged but the partly filled message object is still
        /// returned.
        /// </summary>
        public static BaseOnlineMessage ConvertToMessage(byte[] msg, uint msgSize)
        {
            if (msgSize == 0)
            {
                return null;
            }

            // Convert first byte to determine the type of message
            var msgType = (MessageType)msg[0];
            BaseOnlineMessage msgResult = null;
            // Each case must construct the class whose Type matches its label; otherwise that
            // class's FromByteArray rejects the type byte.
            switch (msgType)
            {
                case MessageType.Ping:
                    {
                        msgResult = new MsgPing();
                        if (!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Ping message");
                        }
                        break;
                    }

                case MessageType.GameEvent:
                    {
                        msgResult = new MsgGameEvent();
                        if (!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Game Event message");
                        }
                        break;
                    }

                case MessageType.AcknowledgeGameEvent:
                    {
                        msgResult = new MsgGameEventAck();
                        if(!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Game Event Ack message");
                        }
                        break;
                    }

                case MessageType.VehiclesUpdate:
                    {
                        msgResult = new MsgVehiclesUpdate();
                        if (!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Vehicles Update message");
                        }
                        break;
                    }

                case MessageType.VehicleEvent:
                    {
                        msgResult = new MsgVehicleEvent();
                        if(!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Vehicle Event message");
                        }
                        break;
                    }

                case MessageType.VehicleEventAck:
                    {
                        msgResult = new MsgVehicleEventAck();
                        if(!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Vehicle Event Ack message");
                        }
                        break;
                    }

                case MessageType.DynObjsUpdate:
                    {
                        msgResult = new MsgDynObjsUpdate();
                        if (!msgResult.FromByteArray(msg, msgSize))
                        {
                            Logger.LogWarning(LogChannels.Online, "Error deserializing Dynamic Objects Update message");
                        }
                        break;
                    }
            }

            return msgResult;
        }

        /// <summary>
        /// Appends 12 bytes in x, y, z order, each a 4-byte float in host byte order as produced by
        /// BitConverter, and moves index past them.
        /// </summary>
        public static void AddVector3ToMessage(byte[] msgBuffer, Vector3 v, ref uint index)
        {
            byte[] floatBytes = BitConverter.GetBytes(v.x);
            byte[] floatBytes2 = BitConverter.GetBytes(v.y);
            byte[] floatBytes3 = BitConverter.GetBytes(v.z);
            AddByteArrayToMessage(msgBuffer, floatBytes, ref index);
            AddByteArrayToMessage(msgBuffer, floatBytes2, ref index);
            AddByteArrayToMessage(msgBuffer, floatBytes3, ref index);
        }

        /// <summary>
        /// Appends 16 bytes in x, y, z, w order, which GetQuaternionFromByteArray reads back in the
        /// same order.
        /// </summary>
        public static void AddQuaternionToMessage(byte[] msgBuffer, Quaternion q, ref uint index)
        {
            byte[] floatBytes = BitConverter.GetBytes(q.x);
            byte[] floatBytes2 = BitConverter.GetBytes(q.y);
            byte[] floatBytes3 = BitConverter.GetBytes(q.z);
            byte[] floatBytes4 = BitConverter.GetBytes(q.w);
            AddByteArrayToMessage(msgBuffer, floatBytes, ref index);
            AddByteArrayToMessage(msgBuffer, floatBytes2, ref index);
            AddByteArrayToMessage(msgBuffer, floatBytes3, ref index);
            AddByteArrayToMessage(msgBuffer, floatBytes4, ref index);
        }

        /// <summary>
        /// Copies with no bounds check, so the caller must size msgBuffer for everything it writes;
        /// index ends at its old value plus data.Length.
        /// </summary>
        public static void AddByteArrayToMessage(byte[] msgBuffer, byte[] data, ref uint index)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                msgBuffer[index + i] = data[i];
            }
            index += (uint)data.Length;
        }

        /// <summary>
        /// Reads only if the whole value lies within the first size bytes. For example, with size
        /// 12 a read at index 8 succeeds and moves index to 12, and the next read at 12 fails. On
        /// failure neither index nor val changes.
        /// </summary>
        public static bool GetFloatFromByteArray(byte[] data, uint size, ref int index, ref float val)
        {
            if (index + sizeof(float) <= size)
            {
                val = BitConverter.ToSingle(data, index);
                index += sizeof(float);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same bounds rule as GetFloatFromByteArray, applied to a 4-byte int.
        /// </summary>
        public static bool GetIntFromByteArray(byte[] data, uint size, ref int index, ref int val)
        {
            if (index + sizeof(int) <= size)
            {
                val = BitConverter.ToInt32(data, index);
                index += sizeof(int);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same bounds rule, applied to an 8-byte value.
        /// </summary>
        public static bool GetULongFromByteArray(byte[] data, uint size, ref int index, ref ulong val)
        {
            if (index + sizeof(ulong) <= size)
            {
                val = BitConverter.ToUInt64(data, index);
                index += sizeof(ulong);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same bounds rule, applied to a 2-byte value.
        /// </summary>
        public static bool GetShortFromByteArray(byte[] data, uint size, ref int index, ref short val)
        {
            if (index + sizeof(short) <= size)
            {
                val = BitConverter.ToInt16(data, index);
                index += sizeof(short);
                return true;
            }
            return false;
        }

        /// <summary>
        /// All three reads run even after one fails, because &amp;= does not short-circuit. Since a
        /// failed read leaves index in place, a vector cut short at the end of the buffer keeps
        /// only the components read before the cut.
        /// </summary>
        public static bool GetVector3FromByteArray(byte[] data, uint size, ref int index, ref Vector3 val)
        {
            bool success = true;
            success &= GetFloatFromByteArray(data, size, ref index, ref val.x);
            success &= GetFloatFromByteArray(data, size, ref index, ref val.y);
            success &= GetFloatFromByteArray(data, size, ref index, ref val.z);
            return success;
        }

        /// <summary>
        /// Works like GetVector3FromByteArray with a fourth w component, 16 bytes in all.
        /// </summary>
        public static bool GetQuaternionFromByteArray(byte[] data, uint size, ref int index, ref Quaternion val)
        {
            bool success = true;
            success &= GetFloatFromByteArray(data, size, ref index, ref val.x);
            success &= GetFloatFromByteArray(data, size, ref index, ref val.y);
            success &= GetFloatFromByteArray(data, size, ref index, ref val.z);
            success &= GetFloatFromByteArray(data, size, ref index, ref val.w);
            return success;
        }
    }
}
