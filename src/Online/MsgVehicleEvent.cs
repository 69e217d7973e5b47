/*
 * Describes a one-off vehicle event, such as a respawn, a power-up trigger or ramming damage, in a
 * single flat message type. Every field for every kind of event is always present, and eventType
 * tells the receiver which of them matter. Serialize writes the base message attributes and then
 * each field by name. Deserialize reads them back in the same order and folds every read result
 * into one success flag.
 */
using Shared.Serialization;
using UnityEngine;

namespace Online
{
    // A base one time event message. Useful for sending all kinds of the messages that are not critical if are lost (eventually should be sent via reliable UDP).
    public class MsgVehicleEvent : BaseOnlineMessage
    {
        public const int MaxMessageSize = 512;

        public override MessageType Type { get { return MessageType.VehicleEvent; } }
        public OnlineVehicleEventType eventType;
        public int playerIndex = -1;
        public short id;

        // Respawn
        public Vector3 respawnPos = new Vector3(0.0f, 0.0f, 0.0f);
        /// <summary>
        /// respawnDir defaults to the unit forward vector (0, 0, 1) rather than zero, so an unset
        /// direction still points along +Z.
        /// </summary>
        public Vector3 respawnDir = new Vector3(0.0f, 0.0f, 1.0f);

        // Trigger power up
        public ulong randomSeed;
        public PowerUpType powerUpType;
        public Vector3 crashPoint;

        // RammingBomb
        public float damage;
        public Vehicle.DamageType damageType;

        // PPHoming
        public int targetPlayerIndex;
        public int targetDynObjId;

        public float respawnSpeed;

        private byte[] msgBuffer = new byte[MaxMessageSize];         // Avoids garbage collection when serializing / deserializing.

        public MsgVehicleEvent() {}

        public override void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            SerializeBaseMsgAttribs(serializer);

            // Enums are written as ints and Deserialize casts them back, so the numeric values of
            // OnlineVehicleEventType, PowerUpType and Vehicle.DamageType must agree on both ends
            // of the connection.
            serializer.Serialize("eventType", (int)eventType);
            serializer.Serialize("playerIndex", playerIndex);
            serializer.Serialize("id", id);

            serializer.Serialize("randomSeed", randomSeed);
            serializer.Serialize("powerUpType", (int)powerUpType);
            serializer.Serialize("crashPoint", crashPoint);

            serializer.Serialize("damage", damage);
            serializer.Serialize("damageType", (int)damageType);

            serializer.Serialize("targetPlayerIndex", targetPlayerIndex);
            serializer.Serialize("targetDynObjId", targetDynObjId);

            serializer.Serialize("respawnPos", respawnPos);
            serializer.Serialize("respawnDir", respawnDir);
            serializer.Serialize("respawnSpeed", respawnSpeed);

            serializer.EndObject(attribName);
        }

        public override bool Deserialize(IBasicDeserializer deserializer)
        {
            // success is combined with the non-short-circuit &= operator, so every field is still
            // read after an earlier failure, and the method returns false if any single read
            // failed.
            bool success = DeserializeBaseMsgAttribs(deserializer);

            // The enum goes through an int temporary because the deserializer is handed an int by
            // reference. The temporary starts at the current value, and whatever it holds after
            // the call is cast back.
            int eTemp = (int)eventType;
            success &= deserializer.Deserialize("eventType", ref eTemp);
            eventType = (OnlineVehicleEventType)eTemp;

            success &= deserializer.Deserialize("playerIndex", ref playerIndex);
            success &= deserializer.Deserialize("id", ref id);

            success &= deserializer.Deserialize("randomSeed", ref randomSeed);
            int tmp = (int)powerUpType;
            success &= deserializer.Deserialize("powerUpType", ref tmp);
            powerUpType = (PowerUpType)tmp;

            success &= deserializer.Deserialize("crashPoint", ref crashPoint);

            success &= deserializer.Deserialize("damage", ref damage);

            tmp = (int)damageType;
            success &= deserializer.Deserialize("damageType", ref tmp);
            damageType = (Vehicle.DamageType)tmp;

            success &= deserializer.Deserialize("targetPlayerIndex", ref targetPlayerIndex);
            success &= deserializer.Deserialize("targetDynObjId", ref targetDynObjId);

            success &= deserializer.Deserialize("respawnPos", ref respawnPos);
            success &= deserializer.Deserialize("respawnDir", ref respawnDir);
            success &= deserializer.Deserialize("respawnSpeed", ref respawnSpeed);

            return success;
        }

        public override string ToString()
        {
            return string.Format("Vehicle Event message. ({0}/{1:0.00}) event: {2} player index: {3}, id: {4}", ticksSinceStart, gameTime, eventType, playerIndex, id);
        }
    }
}
