using System.IO;
using System.Text;
using UnityEngine;

namespace Shared.Serialization
{
    // Tag written before every entry of the binary format.
    internal enum BinaryEntryType : byte
    {
        EndObject = 0,
        Object,
        Int,
        Float,
        Bool,
        String,
        Short,
        Byte,
        ULong,
        Vector3,
        Quaternion
    }

    // Keyed binary format: every entry is [tag byte][name][value]; an object is [Object][name]
    // followed by its entries and an [EndObject] tag. Little-endian, UTF-8 names and strings.
    public class BinarySerializer : IBasicSerializer
    {
        private const string RootName = "root";

        private MemoryStream stream;
        private BinaryWriter writer;

        public BinarySerializer(int bufferSize)
        {
            stream = new MemoryStream(bufferSize);
            writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        // Serializes obj as the root object; data holds exactly the bytes written.
        public void SaveToMemory(ISerializable obj, out byte[] data)
        {
            stream.SetLength(0);
            obj.Serialize(this, RootName);
            writer.Flush();
            data = stream.ToArray();
        }

        public void StartObject(string name)
        {
            WriteHeader(BinaryEntryType.Object, name);
        }

        public void EndObject(string name)
        {
            writer.Write((byte)BinaryEntryType.EndObject);
        }

        public void Serialize(string name, int value)
        {
            WriteHeader(BinaryEntryType.Int, name);
            writer.Write(value);
        }

        public void Serialize(string name, float value)
        {
            WriteHeader(BinaryEntryType.Float, name);
            writer.Write(value);
        }

        public void Serialize(string name, bool value)
        {
            WriteHeader(BinaryEntryType.Bool, name);
            writer.Write(value);
        }

        public void Serialize(string name, string value)
        {
            WriteHeader(BinaryEntryType.String, name);
            writer.Write(value ?? "");
        }

        public void Serialize(string name, short value)
        {
            WriteHeader(BinaryEntryType.Short, name);
            writer.Write(value);
        }

        public void Serialize(string name, byte value)
        {
            WriteHeader(BinaryEntryType.Byte, name);
            writer.Write(value);
        }

        public void Serialize(string name, ulong value)
        {
            WriteHeader(BinaryEntryType.ULong, name);
            writer.Write(value);
        }

        public void Serialize(string name, Vector3 value)
        {
            WriteHeader(BinaryEntryType.Vector3, name);
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void Serialize(string name, Quaternion value)
        {
            WriteHeader(BinaryEntryType.Quaternion, name);
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }

        public void Serialize(string name, ISerializable value)
        {
            if (value != null)
            {
                value.Serialize(this, name);
            }
        }

        private void WriteHeader(BinaryEntryType type, string name)
        {
            writer.Write((byte)type);
            writer.Write(name ?? "");
        }
    }
}
