using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Shared.Serialization
{
    // Reads the format written by BinarySerializer. The whole buffer is parsed first into a tree
    // of named entries, so values are looked up by name: order does not matter, missing names
    // leave the caller's value untouched and unknown names are ignored.
    public class BinaryDeserializer : IBasicDeserializer
    {
        // One parsed entry: a value, or the named entries of an object
        private class Entry
        {
            public BinaryEntryType type;
            public object value;
            public Dictionary<string, Entry> children;
        }

        private Entry root;
        private Entry current;

        private BinaryDeserializer(Entry root)
        {
            this.root = root;
            current = root;
        }

        // Reads obj from the root object stored in data[offset .. offset + size).
        public static bool LoadFromMemory(ISerializable obj, byte[] data, int offset, int size)
        {
            BinaryDeserializer deserializer = Parse(data, offset, size);
            return deserializer != null && deserializer.ReadRoot(obj);
        }

        // Parses the data; null when it is not well formed or holds no object.
        internal static BinaryDeserializer Parse(byte[] data, int offset, int size)
        {
            try
            {
                using (var stream = new MemoryStream(data, offset, size, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    Entry rootEntry = null;
                    while (stream.Position < stream.Length)
                    {
                        Entry entry = ReadEntry(reader, out _);
                        if (entry == null)
                        {
                            throw new InvalidDataException("Object end without a start");
                        }

                        if (rootEntry == null && entry.type == BinaryEntryType.Object)
                        {
                            rootEntry = entry;
                        }
                    }

                    return rootEntry != null ? new BinaryDeserializer(rootEntry) : null;
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException)
            {
                Logger.LogWarningFormat(LogChannels.IO, "Malformed serialized data: {0}", e.Message);
                return null;
            }
        }

        // Lets obj read itself from the root object.
        internal bool ReadRoot(ISerializable obj)
        {
            current = root;
            return obj.Deserialize(this);
        }

        // Reads one entry (and, for an object, everything inside it); null at an object end.
        private static Entry ReadEntry(BinaryReader reader, out string name)
        {
            name = null;
            var type = (BinaryEntryType)reader.ReadByte();
            if (type == BinaryEntryType.EndObject)
            {
                return null;
            }

            name = reader.ReadString();
            var entry = new Entry();
            entry.type = type;

            switch (type)
            {
                case BinaryEntryType.Object:
                    entry.children = new Dictionary<string, Entry>();
                    Entry child;
                    while ((child = ReadEntry(reader, out string childName)) != null)
                    {
                        entry.children[childName] = child;
                    }
                    break;
                case BinaryEntryType.Int:
                    entry.value = reader.ReadInt32();
                    break;
                case BinaryEntryType.Float:
                    entry.value = reader.ReadSingle();
                    break;
                case BinaryEntryType.Bool:
                    entry.value = reader.ReadBoolean();
                    break;
                case BinaryEntryType.String:
                    entry.value = reader.ReadString();
                    break;
                case BinaryEntryType.Short:
                    entry.value = reader.ReadInt16();
                    break;
                case BinaryEntryType.Byte:
                    entry.value = reader.ReadByte();
                    break;
                case BinaryEntryType.ULong:
                    entry.value = reader.ReadUInt64();
                    break;
                case BinaryEntryType.Vector3:
                    entry.value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    break;
                case BinaryEntryType.Quaternion:
                    entry.value = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    break;
                default:
                    throw new InvalidDataException("Unknown entry type " + (int)type);
            }

            return entry;
        }

        // Value of the entry called name in the current object, if it has the expected type
        private bool TryGet(string name, BinaryEntryType type, out object value)
        {
            if (current.children.TryGetValue(name ?? "", out Entry entry) && entry.type == type)
            {
                value = entry.value;
                return true;
            }

            value = null;
            return false;
        }

        public bool Deserialize(string name, ref int value)
        {
            if (!TryGet(name, BinaryEntryType.Int, out object v))
            {
                return false;
            }
            value = (int)v;
            return true;
        }

        public bool Deserialize(string name, ref float value)
        {
            if (!TryGet(name, BinaryEntryType.Float, out object v))
            {
                return false;
            }
            value = (float)v;
            return true;
        }

        public bool Deserialize(string name, ref bool value)
        {
            if (!TryGet(name, BinaryEntryType.Bool, out object v))
            {
                return false;
            }
            value = (bool)v;
            return true;
        }

        public bool Deserialize(string name, ref string value)
        {
            if (!TryGet(name, BinaryEntryType.String, out object v))
            {
                return false;
            }
            value = (string)v;
            return true;
        }

        public bool Deserialize(string name, ref short value)
        {
            if (!TryGet(name, BinaryEntryType.Short, out object v))
            {
                return false;
            }
            value = (short)v;
            return true;
        }

        public bool Deserialize(string name, ref byte value)
        {
            if (!TryGet(name, BinaryEntryType.Byte, out object v))
            {
                return false;
            }
            value = (byte)v;
            return true;
        }

        public bool Deserialize(string name, ref ulong value)
        {
            if (!TryGet(name, BinaryEntryType.ULong, out object v))
            {
                return false;
            }
            value = (ulong)v;
            return true;
        }

        public bool Deserialize(string name, ref Vector3 value)
        {
            if (!TryGet(name, BinaryEntryType.Vector3, out object v))
            {
                return false;
            }
            value = (Vector3)v;
            return true;
        }

        public bool Deserialize(string name, ref Quaternion value)
        {
            if (!TryGet(name, BinaryEntryType.Quaternion, out object v))
            {
                return false;
            }
            value = (Quaternion)v;
            return true;
        }

        public bool Deserialize(string name, ISerializable value)
        {
            if (value == null || !current.children.TryGetValue(name ?? "", out Entry entry) || entry.type != BinaryEntryType.Object)
            {
                return false;
            }

            Entry parent = current;
            current = entry;
            try
            {
                return value.Deserialize(this);
            }
            finally
            {
                current = parent;
            }
        }
    }
}
