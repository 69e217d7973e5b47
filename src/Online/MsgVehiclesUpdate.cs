/*
 * Packs the physical state of several vehicles into one update message. MsgPlayerInputs stores a
 * car's steering, throttle and brake as fixed-point shorts plus a byte of button bits.
 * MsgPlayerInfo adds the player's index, pose, velocities and health, and MsgVehiclesUpdate holds
 * a list of those. Each level offers named serialization and a compact binary form: the outer
 * ToByteArray writes a header and a player count, then has each MsgPlayerInfo, and through it its
 * inputs, append bytes to one shared buffer at a running index. Reading walks the same order.
 */
using System.Collections.Generic;
using UnityEngine;
using Shared.Serialization;

namespace Online
{
    // Message sent to indicate current dynamic state of a vehicle.

    // Player inputs:

    public class MsgPlayerInputs : ISerializable
    {
        /// <summary>
        /// Axes are stored as shorts scaled by fixedPointPrecision rather than as floats, halving
        /// their size on the wire. The public float properties convert on every get and set.
        /// </summary>
        private short steering;
        private short throttle;
        private short brake;

        private byte buttonFlags;       // Use bit operations to work with it

        /// <summary>
        /// The constant is 32512. With values clamped to [-1, 1], the stored short stays between
        /// -32512 and 32512, inside the short range.
        /// </summary>
        public const float fixedPointPrecision = (32768f - 256f);   // Can't use full range of a short. Need one value for sign encoding and reserve enough to ensure a -1 is not confused with an overflow.

        public const int HandbrakeFlag = 1 << 0;
        public const int TriggerPowerUpFlag = 1 << 1;
        public const int ForceRespawnFlag = 1 << 2;

        public float Steering
        {
            get
            {
                return steering / fixedPointPrecision;
            }

            set
            {
                // Inputs beyond ±1 are clamped first. Example: 0.3 gives 0.3 * 32512 = 9753.6,
                // which the cast truncates toward zero to 9753, and the getter returns 9753 /
                // 32512 ≈ 0.29998, so a round trip can lose a little precision.
                steering = (short)(Mathf.Clamp(value, -1.0f, 1.0f) * fixedPointPrecision);
            }
        }

        public float Throttle
        {
            get
            {
                return throttle / fixedPointPrecision;
            }

            set
            {
                throttle = (short)(Mathf.Clamp(value, -1.0f, 1.0f) * fixedPointPrecision);
            }
        }

        public float Brake
        {
            get
            {
                return brake / fixedPointPrecision;
            }

            set
            {
                brake = (short)(Mathf.Clamp(value, -1.0f, 1.0f) * fixedPointPrecision);
            }
        }

        public bool Handbrake
        {
            get
            {
                return (buttonFlags & HandbrakeFlag) != 0;
            }

            set
            {
                if (value)
                {
                    buttonFlags |= HandbrakeFlag;
                }
                else
                {
                    // Each clear mask is the complement of its flag within one byte, here bit 0
                    // for HandbrakeFlag, so the other button bits are left untouched.
                    buttonFlags &= (0b11111110);
                }
            }
        }

        public bool TriggerPowerUp
        {
            get
            {
                return (buttonFlags & TriggerPowerUpFlag) != 0;
            }

            set
            {
                if (value)
                {
                    buttonFlags |= TriggerPowerUpFlag;
                }
                else
                {
                    buttonFlags &= (0b11111101);
                }
            }
        }

        public bool ForceRespawn
        {
            get
            {
                return (buttonFlags & ForceRespawnFlag) != 0;
            }

            set
            {
                if (value)
                {
                    buttonFlags |= ForceRespawnFlag;
                }
                else
                {
                    buttonFlags &= (0b11111011);
                }
            }
        }

        public MsgPlayerInputs() {}

        /// <summary>
        /// Copies the raw stored fields, not the float properties, so no rescaling or clamping
        /// happens and the copy matches bit for bit.
        /// </summary>
        public void CopyFrom(MsgPlayerInputs other)
        {
            steering = other.steering;
            throttle = other.throttle;
            brake = other.brake;
            buttonFlags = other.buttonFlags;
        }

        public void FillFromInputs(Vehicle.RaceCar car)
        {
            // Reset first so that bits not covered by the three setters below are cleared, and
            // every set bit comes from the current car inputs.
            buttonFlags = 0;
            var inputs = car.InputController;

            Steering = inputs.Steering;
            Throttle = inputs.Throttle;
            Brake = inputs.Brake;
            Handbrake = inputs.HandBrake;
            TriggerPowerUp = inputs.TriggerPowerUp;
            ForceRespawn = inputs.ForceRespawn;
        }

        public void ToInputController(Shared.Vehicle.BaseCarInputController inputs)
        {
            // The argument order differs from the field order, with throttle and brake ahead of
            // steering, and a zero Vector2 is passed for the final parameter.
            inputs.SetInputs(Throttle, Brake, Steering, Handbrake, TriggerPowerUp, ForceRespawn, new Vector2(0.0f, 0.0f));
        }

        // ISerializable interface:
        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            // Named serialization writes the raw fixed-point shorts, so these keys hold the stored
            // values, not the float views.
            serializer.Serialize("steering", steering);
            serializer.Serialize("throttle", throttle);
            serializer.Serialize("brake", brake);
            serializer.Serialize("buttonFlags", buttonFlags);
            serializer.EndObject(attribName);
        }

        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = true;
            success &= deserializer.Deserialize("steering", ref steering);
            success &= deserializer.Deserialize("throttle", ref throttle);
            success &= deserializer.Deserialize("brake", ref brake);
            success &= deserializer.Deserialize("buttonFlags", ref buttonFlags);
            return success;
        }

        /// <summary>
        /// Appends 7 bytes starting at index and advances it: three 2-byte shorts from BitConverter
        /// in steering, throttle, brake order, then the flag byte. ReadFromByteArray must consume
        /// them in the same order, and the caller must size msgBuffer to fit.
        /// </summary>
        public void AddToByteArray(byte[] msgBuffer, ref uint index)
        {
            byte[] sAByte = System.BitConverter.GetBytes(steering);
            BaseOnlineMessage.AddByteArrayToMessage(msgBuffer, sAByte, ref index);

            byte[] tAByte = System.BitConverter.GetBytes(throttle);
            BaseOnlineMessage.AddByteArrayToMessage(msgBuffer, tAByte, ref index);

            byte[] sBByte = System.BitConverter.GetBytes(brake);
            BaseOnlineMessage.AddByteArrayToMessage(msgBuffer, sBByte, ref index);

            msgBuffer[index] = buttonFlags;
            ++index;
        }

        public bool ReadFromByteArray(byte[] msgBuffer, uint size, ref int index)
        {
            bool res = true;
            res &= BaseOnlineMessage.GetShortFromByteArray(msgBuffer, size, ref index, ref steering);
            res &= BaseOnlineMessage.GetShortFromByteArray(msgBuffer, size, ref index, ref throttle);
            res &= BaseOnlineMessage.GetShortFromByteArray(msgBuffer, size, ref index, ref brake);

            // The flag byte is read only if index still lies inside the array. Otherwise
            // buttonFlags keeps its previous value and false is returned.
            res &= (index < msgBuffer.Length);
            if (res)
            {
                buttonFlags = msgBuffer[index];
                ++index;
            }

            return res;
        }
    }

	public class MsgPlayerInfo : ISerializable
	{
        public MsgPlayerInputs  inputs          = new MsgPlayerInputs();
        /// <summary>
        /// 255, the largest byte value, is the default index. FillFromVehicle overwrites it with
        /// the player index cast to byte.
        /// </summary>
        public byte             index           = 255;
        public Vector3          position        = new Vector3(0.0f, 0.0f, 0.0f);
        public Quaternion       rotation        = Quaternion.identity;
        public Vector3          velocity        = new Vector3(0.0f, 0.0f, 0.0f);
        public Vector3          angularVel      = new Vector3(0.0f, 0.0f, 0.0f);
        public float            health          = 0;

        public void FillFromVehicle(Vehicle.RaceCar car)
        {
            inputs.FillFromInputs(car);

            index = (byte)car.Player.PlayerIndex;

            // Info
            position        = car.transform.position;
            rotation        = car.transform.rotation;

            // Dynamic info
            velocity        = car.RB.velocity;
            angularVel      = car.RB.angularVelocity;

            // Health
            Vehicle.RaceCarDestruction dc = car.DestructionController;
            health = dc.Health;
        }

        // ISerializable interface:
        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            serializer.Serialize("index", index);
            serializer.Serialize("inputs", inputs);
            serializer.Serialize("position", position);
            serializer.Serialize("rotation", rotation);
            serializer.Serialize("velocity", velocity);
            serializer.Serialize("angularVel", angularVel);
            serializer.Serialize("health", health);
            serializer.EndObject(attribName);
        }

        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = true;
            success &= deserializer.Deserialize("index", ref index);
            success &= deserializer.Deserialize("inputs", inputs);
            success &= deserializer.Deserialize("position", ref position);
            success &= deserializer.Deserialize("rotation", ref rotation);
            success &= deserializer.Deserialize("velocity", ref velocity);
            success &= deserializer.Deserialize("angularVel", ref angularVel);
            success &= deserializer.Deserialize("health", ref health);
            return success;
        }

        /// <summary>
        /// Writes the index byte, then the inputs block, then position, rotation, velocity and
        /// angular velocity, then health as 4 float bytes. ReadFromByteArray reads the same fields
        /// in the same order, so any change must be made to both.
        /// </summary>
        public void AddToByteArray(byte[] msgBuffer, ref uint index)
        {
            msgBuffer[index] = this.index;
            ++index;

            inputs     .AddToByteArray(msgBuffer, ref index);

            BaseOnlineMessage.AddVector3ToMessage       (msgBuffer, position, ref index);
            BaseOnlineMessage.AddQuaternionToMessage    (msgBuffer, rotation, ref index);
            BaseOnlineMessage.AddVector3ToMessage       (msgBuffer, velocity, ref index);
            BaseOnlineMessage.AddVector3ToMessage       (msgBuffer, angularVel, ref index);

            byte[] hAByte = System.BitConverter.GetBytes(health);
            BaseOnlineMessage.AddByteArrayToMessage(msgBuffer, hAByte, ref index);
        }

        public bool ReadFromByteArray(byte[] msgBuffer, uint size, ref int index)
        {
            bool res = true;
            // Same bounds guard as for the flag byte. If index is already past the array, the
            // player index is not read, and the remaining reads are still attempted, each adding
            // its own result.
            res &= (index < msgBuffer.Length);
            if (res)
            {
                this.index = msgBuffer[index];
                ++index;
            }

            res &= inputs.ReadFromByteArray(msgBuffer, size, ref index);

            res &= BaseOnlineMessage.GetVector3FromByteArray    (msgBuffer, size, ref index, ref position);
            res &= BaseOnlineMessage.GetQuaternionFromByteArray (msgBuffer, size, ref index, ref rotation);
            res &= BaseOnlineMessage.GetVector3FromByteArray    (msgBuffer, size, ref index, ref velocity);
            res &= BaseOnlineMessage.GetVector3FromByteArray    (msgBuffer, size, ref index, ref angularVel);
            res &= BaseOnlineMessage.GetFloatFromByteArray      (msgBuffer, size, ref index, ref health);

            return res;
        }
    }

    public class MsgVehiclesUpdate : BaseOnlineMessage
    {
        public const int MaxMessageSize = 1280;

        public const int SendIntervalInTicks = 6;            // At 60FPS 100ms == 6 frames

        public override MessageType Type { get { return MessageType.VehiclesUpdate; } }
        /// <summary>
        /// Initial capacity of 8 only reserves space. The binary count field is a single byte, so
        /// the compact form carries at most 255 players.
        /// </summary>
        public List<MsgPlayerInfo>  players     = new List<MsgPlayerInfo>(8);
        private byte[] msgBuffer = new byte[MaxMessageSize];         // Avoids garbage collection when serializing / deserializing.

        public MsgVehiclesUpdate() {}

        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            SerializeBaseMsgAttribs(serializer);

            SerializerHelper.Serialize(serializer, "players", players);

            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            bool success = DeserializeBaseMsgAttribs(deserializer);

            success &= DeserializerHelper.Deserialize(deserializer, "players", ref players);

            return success;
        }

        /// <summary>
        /// The returned msg is this shared msgBuffer and only its first msgSize bytes are valid, so
        /// the caller must use or copy them before the next call. The layout is the type byte, the
        /// int tick count, the float game time, a one-byte player count, then each player's block.
        /// </summary>
        protected override bool ToByteArray(out byte[] msg, out uint msgSize)
        {
            uint index = 0;

            // Add the message type to the string:
            msgBuffer[index] = (byte)Type;
            ++index;

            // Common values
            byte[] tAByte = System.BitConverter.GetBytes(ticksSinceStart);
            AddByteArrayToMessage(msgBuffer, tAByte, ref index);

            byte[] gTByte = System.BitConverter.GetBytes(gameTime);
            AddByteArrayToMessage(msgBuffer, gTByte, ref index);

            // Add size of players (note it's a byte)
            byte mSize = (byte)players.Count;
            msgBuffer[index]= mSize;
            ++index;
            
            // Add players
            for (int i = 0; i < players.Count; ++i)
            {
                players[i].AddToByteArray(msgBuffer, ref index);
            }

            msg = msgBuffer;
            msgSize = index;

            return true;
        }

        protected override bool FromByteArray(byte[] msg, uint size)
        {
            byte msgId = (byte)Type;

            // A buffer tagged with another message type is rejected at once, leaving players and
            // the header fields unchanged.
            if(msg[0] != msgId)
            {
                return false;
            }

            // Message type check passed.
            int index = 1;
            bool res = true;

            res &= GetIntFromByteArray(msg, size, ref index, ref ticksSinceStart);
            res &= GetFloatFromByteArray(msg, size, ref index, ref gameTime);

            // Get / allocate players array        
            byte msgSize = 0;
            msgSize = msg[index];
            ++index;

            // The list is emptied and refilled with newly created MsgPlayerInfo objects, so
            // earlier entries are not reused. A failed player read does not stop the loop: that
            // player is still added and the method returns false. Example: a count byte of 3
            // always yields three entries.
            players.Clear();
            for (int i = 0; i < msgSize; ++i)
            {
                MsgPlayerInfo plInfo = new MsgPlayerInfo();
                res &= plInfo.ReadFromByteArray(msg, size, ref index);
                players.Add(plInfo);
            }

            return res;
        }

        public override string ToString()
        {
            // Builds a comma-separated list of player indices, for example "0, 3" for two players
            // with indices 0 and 3.
            string pIList = "";
            for (int i = 0; i < players.Count; ++i)
            {
                if (i > 0)
                {
                    pIList += ", ";
                }
                pIList += players[i].index;
            }
            return string.Format("Vehicles Update message. ({0}/{1:0.00}) {2} players: {3}", ticksSinceStart, gameTime, players.Count, pIList);
        }
    }
}
