/*
 * Stores one recorded race event: a type, a time, and the union of fields that any event type may
 * use. Behaviour and most of the serialization are delegated to a BaseRaceEvent chosen by type.
 * GetObjectData writes type and time, then lets that object write its own fields. The
 * serialization constructor reads type first so it can build the right object before handing it
 * the rest.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Vehicle;
using UnityEngine;

namespace Replay
{
    [System.Serializable]
    public class RaceEventInfo : ISerializable
    {
        public RaceEventType type; // the type of race event that occured, we should be able to get a type of
        //BaseRaceEvent object from this type             
        //(calling CreateEvent and copying all the shared fields)

        public float time;

        public int playerIndex;

        public Vector3 respawnPos = new Vector3(0f, 0f, 0f);
        public Vector3 respawnDir = new Vector3(0f, 0f, 1f);

        public PowerUpType powerUp;

        public ulong randomSeed;

        public Vector3 crashPoint;
        public float damage;
        public DamageType damageType;

        public int targetPlayerIndex;
        public int targetDynObjId;

        public float respawnSpeed;

        /// <summary>
        /// Not stored; CreateEvent rebuilds it from type.
        /// </summary>
        [System.NonSerialized]
        private BaseRaceEvent raceEvent;
        internal bool Triggered
        {
            get
            {
                if (raceEvent == null) return false;
                else return raceEvent.Triggered;
            }
        }

        public RaceEventInfo()
        {
        }

        private void CreateEvent()
        {
            // Recreated only when it is missing or when type has changed since it was built.
            if ((raceEvent == null) ||
                (raceEvent.Type != type))
                raceEvent = BaseRaceEvent.CreateEvent(type, this);
        }

        /// <summary>
        /// Requires raceEvent, which is created only by the serialization constructor or by
        /// GetObjectData.
        /// </summary>
        public void ExecuteEvent(RaceManager raceMgr)
        {
            raceEvent.Execute(raceMgr);
        }

        public void UndoEvent(RaceManager raceMgr)
        {
            raceEvent.Undo(raceMgr);
        }

        public RaceEventInfo(SerializationInfo info, StreamingContext context)
        {
            type = (RaceEventType)(info.GetSByte("type"));
            time = info.GetSingle("time");

            CreateEvent();
            raceEvent.Deserialize(info, context);
        }

        public virtual void GetObjectData(
            SerializationInfo info, StreamingContext context)
        {
            // Stored as an sbyte, so enum values must fit in -128..127.
            sbyte typeSBYTE = (sbyte)(type);
            info.AddValue("type", typeSBYTE);
            info.AddValue("time", time);

            CreateEvent();
            raceEvent.Serialize(info, context);
        }
    }
}
