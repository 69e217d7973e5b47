/*
 * Captures a dynamic object's id, pose and rigidbody velocities so they can be stored with a
 * replay and restored. FillFromDynamicObj reads the live object, and the ISerializable pair writes
 * and reads the same five keys.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Shared;

namespace Replay
{
    [System.Serializable]
    public class DynamicObjInfo : ISerializable
    {
        /// <summary>
        /// Stays -1 until FillFromDynamicObj or deserialization sets it.
        /// </summary>
        public int id = -1;
        public Vector3 pos;
        public Quaternion rot = Quaternion.identity;
        public Vector3 vel;
        public Vector3 angVel;

        public DynamicObjInfo()
        {
        }

        public void FillFromDynamicObj(DynamicObj obj)
        {
            id = obj.ID;
            pos = obj.transform.position;
            rot = obj.transform.rotation;
            vel = obj.RB.velocity;
            angVel = obj.RB.angularVelocity;
        }

        /// <summary>
        /// Keys must match those written in GetObjectData; read order does not matter because
        /// lookup is by name.
        /// </summary>
        public DynamicObjInfo(SerializationInfo info, StreamingContext context)
        {
            id = info.GetInt32("id");
            pos = Utils.DeserializeVector3(info, "pos");
            rot = Utils.DeserializeQuaternion(info, "rot");
            vel = Utils.DeserializeVector3(info, "vel");
            angVel = Utils.DeserializeVector3(info, "angVel");
        }

        public virtual void GetObjectData(
            SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", id);
            Utils.SerializeVector3(info, "pos", pos);
            Utils.SerializeQuaternion(info, "rot", rot);
            Utils.SerializeVector3(info, "vel", vel);
            Utils.SerializeVector3(info, "angVel", angVel);

        }
    }
}
