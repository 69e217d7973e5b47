/*
 * Carries the physics state of dynamic objects between peers. MsgDynObjInfo holds one object's id,
 * position, rotation, velocity and angular velocity, and it encodes either through the generic
 * serializer or as a fixed 56-byte block. MsgDynObjsUpdate bundles a list of them and replaces the
 * base byte encoding with a hand-packed layout: type byte, ticks, game time, a one-byte count,
 * then the blocks. Its FromByteArray reads these back in the same order.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.Serialization;
using UnityEngine;

namespace Online
{
    public class MsgDynObjInfo : ISerializable
    {
        public int id = -1;
        public Vector3 position = new Vector3(0, 0, 0);
        public Quaternion rotation = Quaternion.identity;
        public Vector3 velocity = new Vector3(0, 0, 0);
        public Vector3 angularVel = new Vector3(0, 0, 0);

        public MsgDynObjInfo()
        {

        }

        public MsgDynObjInfo(DynamicObj obj)
        {
            FillFromObj(obj);
        }

        /// <summary>
        /// The id is copied even when the object has no rigidbody; in that case the other fields
        /// keep whatever values they held before.
        /// </summary>
        public void FillFromObj(DynamicObj obj)
        {
            id = obj.ID;
            var rb = obj.RB;
            if (rb == null)
            {
                return;
            }

            // Copy these bits of info
            position = rb.position;
            rotation = rb.rotation;
            velocity = rb.velocity;
            angularVel = rb.angularVelocity;
        }

        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            serializer.Serialize("id", id);
            serializer.Serialize("position", position);
            serializer.Serialize("rotation", rotation);
            serializer.Serialize("velocity", velocity);
            serializer.Serialize("angularVel", angularVel);
            serializer.EndObject(attribName);
        }

        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = true;
            success &= deserializer.Deserialize("id", ref id);
            success &= deserializer.Deserialize("position", ref position);
            success &= deserializer.Deserialize("rotation", ref rotation);
            success &= deserializer.Deserialize("velocity", ref velocity);
            success &= deserializer.Deserialize("angularVel", ref angularVel);
            return success;
        }

        /// <summary>
        /// Writes 56 bytes: 4 for id, 12 for position, 16 for rotation, and 12 each for velocity
        /// and angular velocity. ReadFromByteArray must read the fields in this same order.
        /// </summary>
        public void AddToByteArray(byte[] msgBuffer, ref uint index)
        {
            // Add sizeof = # bytes
            byte[] idBytes = BitConverter.GetBytes(id);
            BaseOnlineMessage.AddByteArrayToMessage(msgBuffer, idBytes, ref index);
            BaseOnlineMessage.AddVector3ToMessage(msgBuffer, position, ref index);
            BaseOnlineMessage.AddQuaternionToMessage(msgBuffer, rotation, ref index);
            BaseOnlineMessage.AddVector3ToMessage(msgBuffer, velocity, ref index);
            BaseOnlineMessage.AddVector3ToMessage(msgBuffer, angularVel, ref index);
        }

        /// <summary>
        /// Fields read before a failed read stay overwritten; the return value says whether the
        /// whole block was present.
        /// </summary>
        public bool ReadFromByteArray(byte[] msgBuffer, uint size, ref int index)
        {
            bool success = true;
            success &= BaseOnlineMessage.GetIntFromByteArray(msgBuffer, size, ref index, ref id);
            success &= BaseOnlineMessage.GetVector3FromByteArray(msgBuffer, size, ref index, ref position);
            success &= BaseOnlineMessage.GetQuaternionFromByteArray(msgBuffer, size, ref index, ref rotation);
            success &= BaseOnlineMessage.GetVector3FromByteArray(msgBuffer, size, ref index, ref velocity);
            success &= BaseOnlineMessage.GetVector3FromByteArray(msgBuffer, size, ref index, ref angularVel);
            return success;
        }
    }

    public class MsgDynObjsUpdate : BaseOnlineMessage
    {
        // Each message can contain information about a maximum number of dynamic objects
        public const int MaxDynObjsPerMsg = 15;

        // Each message has a maximum length
        public const int MaxMessageSize = 900;

        // The number of ticks to wait between each DynObj update
        public const int SendIntervalInTicks = 6;

        public override MessageType Type
        {
            get
            {
                return MessageType.DynObjsUpdate;
            }
        }

        /// <summary>
        /// Presized to MaxDynObjsPerMsg. ToByteArray expects no more entries than that, so the
        /// count fits its single byte and the packed data fits the 900-byte buffer: 10 header bytes
        /// plus 15 × 56 comes to 850.
        /// </summary>
        public List<MsgDynObjInfo> objects = new List<MsgDynObjInfo>(MaxDynObjsPerMsg);

        // Chache the buffer in case we need to send the message
        private byte[] msgBuffer = new byte[MaxMessageSize];

        public MsgDynObjsUpdate()
        {

        }

        /// <summary>
        /// Serialize and Deserialize describe the message to the generic serializers, while
        /// SendMessage and ConvertToMessage go through the ToByteArray and FromByteArray overrides
        /// below.
        /// </summary>
        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            SerializeBaseMsgAttribs(serializer);
            SerializerHelper.Serialize(serializer, "objects", objects);
            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = DeserializeBaseMsgAttribs(deserializer);
            success &= DeserializerHelper.Deserialize(deserializer, "objects", ref objects);
            return success;
        }

        /// <summary>
        /// Hands back the cached 900-byte msgBuffer itself, with msgSize marking the used part.
        /// Encoding again overwrites that buffer, so a returned array must be consumed before this
        /// message is encoded again.
        /// </summary>
        protected override bool ToByteArray(out byte[] msg, out uint msgSize)
        {
            // SIZEOF(ticksSinceStart, gameTime, numObjects, Objects...)
            uint index = 0;

            // First byte: Packet type
            msgBuffer[index] = (byte)Type;
            ++index;

            // [1:4] Ticks
            byte[] ticksSinceStartBuf = BitConverter.GetBytes(ticksSinceStart);
            AddByteArrayToMessage(msgBuffer, ticksSinceStartBuf, ref index);

            // [5:8] Time
            byte[] gameTimeBuf = BitConverter.GetBytes(gameTime);
            AddByteArrayToMessage(msgBuffer, gameTimeBuf, ref index);

            // One byte: Number of dynobjs in message
            byte numObjects = (byte)objects.Count;
            msgBuffer[index] = numObjects;
            ++index;

            // Now add each one of the objects
            for (int i = 0; i < objects.Count; ++i)
            {
                objects[i].AddToByteArray(msgBuffer, ref index);
            }

            msg = msgBuffer;
            msgSize = index;
            return true;
        }

        protected override bool FromByteArray(byte[] msg, uint size)
        {
            // Check if the first byte is the right message type
            byte msgType = (byte)Type;
            if (msg[0] != msgType)
            {
                return false;
            }

            // Defaults
            int index = 1;
            bool success = true;

            // Time and ticks
            success &= GetIntFromByteArray(msg, size, ref index, ref ticksSinceStart);
            success &= GetFloatFromByteArray(msg, size, ref index, ref gameTime);

            // Number of objects
            byte num = 0;
            // After ticks and time, index is 9; the count byte must lie within both size and the
            // array before it is read.
            if (!success || index >= size || index >= msg.Length)
            {
                return false;
            }
            num = msg[index];
            ++index;

            // Create each one
            objects.Clear();
            // Because objects was cleared first, a truncated object block leaves the list holding
            // only the objects read whole before it, and the method returns false.
            for (int i = 0; i < num; ++i)
            {
                var info = new MsgDynObjInfo();
                if (!info.ReadFromByteArray(msg, size, ref index))
                {
                    success = false;
                    break;
                }
                objects.Add(info);
            }

            return success;
        }

        public override string ToString()
        {
            return string.Format("Dynamic Objects Update message. ({0}/{1:0.00}) {2} objects in message", ticksSinceStart, gameTime, objects.Count);
        }
    }
}
