using System;
using System.Buffers.Binary;
using System.Runtime.Serialization;
using Shared.Inputs;
using UnityEngine;

namespace Shared
{
    public static class Utils
    {
        public const float DegToRad = Mathf.Deg2Rad;
        public const float RadToDeg = Mathf.Rad2Deg;

        // 1 m/s = 3.6 km/h
        public static float MsToKmh(this float ms)
        {
            return ms * 3.6f;
        }

        public static float KmhToMs(this float kmh)
        {
            return kmh / 3.6f;
        }

        // Race time as "mm:ss.hh", like the HUD shows it
        public static string TimeToString(float time)
        {
            int minutes = Mathf.FloorToInt(time / 60.0f);
            int seconds = Mathf.FloorToInt(time % 60.0f);
            int hundredth = Mathf.FloorToInt(time * 100 % 100);
            return string.Format("{0:00}:{1:00}.{2:00}", minutes, seconds, hundredth);
        }

        public static bool IsInputTypeLocalHuman(InputType t)
        {
            return GamepadInputs.IsLocalPlayer(t);
        }

        public static bool IsInputTypeHuman(InputType t)
        {
            return GamepadInputs.IsHumanPlayer(t);
        }

        public static void DestroyAllChildren(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                GameObject child = t.GetChild(i).gameObject;
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(child);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(child);
                }
            }
        }

        #region Gizmos
        public static void DrawGizmosArrow(Vector3 from, Vector3 to)
        {
            DrawGizmosArrow(from, to, 0.25f);
        }

        // Line with a head of two strokes of length headSize, 30 degrees away from the shaft
        public static void DrawGizmosArrow(Vector3 from, Vector3 to, float headSize)
        {
            Gizmos.DrawLine(from, to);

            Vector3 dir = to - from;
            if (dir.sqrMagnitude < 1e-12f)
            {
                return;
            }
            dir.Normalize();

            Vector3 side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-6f)
            {
                side = Vector3.Cross(dir, Vector3.right);
            }
            side.Normalize();

            Vector3 back = -Mathf.Cos(30.0f * DegToRad) * headSize * dir;
            Vector3 open = Mathf.Sin(30.0f * DegToRad) * headSize * side;
            Gizmos.DrawLine(to, to + back + open);
            Gizmos.DrawLine(to, to + back - open);
        }
        #endregion

        #region Serialization helpers
        public static void SerializeVector3(SerializationInfo info, string name, Vector3 v)
        {
            info.AddValue(name + ".x", v.x);
            info.AddValue(name + ".y", v.y);
            info.AddValue(name + ".z", v.z);
        }

        public static Vector3 DeserializeVector3(SerializationInfo info, string name)
        {
            return new Vector3(info.GetSingle(name + ".x"), info.GetSingle(name + ".y"), info.GetSingle(name + ".z"));
        }

        public static void SerializeQuaternion(SerializationInfo info, string name, Quaternion q)
        {
            info.AddValue(name + ".x", q.x);
            info.AddValue(name + ".y", q.y);
            info.AddValue(name + ".z", q.z);
            info.AddValue(name + ".w", q.w);
        }

        public static Quaternion DeserializeQuaternion(SerializationInfo info, string name)
        {
            return new Quaternion(info.GetSingle(name + ".x"), info.GetSingle(name + ".y"), info.GetSingle(name + ".z"), info.GetSingle(name + ".w"));
        }
        #endregion

        #region Byte packing (little endian)
        // Bit i holds values[i] (up to 8 values)
        public static byte PackBooleansInByte(bool[] values)
        {
            int packed = 0;
            for (int i = 0; i < values.Length && i < 8; i++)
            {
                if (values[i])
                {
                    packed |= 1 << i;
                }
            }
            return (byte)packed;
        }

        public static void UnpackBooleansInByte(byte packed, ref bool[] values)
        {
            for (int i = 0; i < values.Length && i < 8; i++)
            {
                values[i] = (packed & (1 << i)) != 0;
            }
        }

        public static void PackToByteArray(byte[] buffer, byte value, ref int offset)
        {
            buffer[offset] = value;
            offset += 1;
        }

        public static void PackToByteArray(byte[] buffer, sbyte value, ref int offset)
        {
            buffer[offset] = (byte)value;
            offset += 1;
        }

        public static void PackToByteArray(byte[] buffer, ushort value, ref int offset)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset, 2), value);
            offset += 2;
        }

        public static void PackToByteArray(byte[] buffer, int value, ref int offset)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset, 4), value);
            offset += 4;
        }

        public static void PackToByteArray(byte[] buffer, float value, ref int offset)
        {
            BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(offset, 4), value);
            offset += 4;
        }

        // The Unpack functions return false (value and offset untouched) when the buffer has not enough bytes left
        public static bool UnpackFromArray(byte[] buffer, ref byte value, ref int offset)
        {
            if (offset + 1 > buffer.Length)
            {
                return false;
            }
            value = buffer[offset];
            offset += 1;
            return true;
        }

        public static bool UnpackFromArray(byte[] buffer, ref sbyte value, ref int offset)
        {
            if (offset + 1 > buffer.Length)
            {
                return false;
            }
            value = (sbyte)buffer[offset];
            offset += 1;
            return true;
        }

        public static bool UnpackFromArray(byte[] buffer, ref ushort value, ref int offset)
        {
            if (offset + 2 > buffer.Length)
            {
                return false;
            }
            value = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset, 2));
            offset += 2;
            return true;
        }

        public static bool UnpackFromArray(byte[] buffer, ref int value, ref int offset)
        {
            if (offset + 4 > buffer.Length)
            {
                return false;
            }
            value = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset, 4));
            offset += 4;
            return true;
        }

        public static bool UnpackFromArray(byte[] buffer, ref float value, ref int offset)
        {
            if (offset + 4 > buffer.Length)
            {
                return false;
            }
            value = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(offset, 4));
            offset += 4;
            return true;
        }
        #endregion
    }
}
