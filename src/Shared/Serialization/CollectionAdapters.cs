using System.Collections.Generic;

namespace Shared.Serialization
{
    // Serializes a list as an object holding "Count" and the elements "[0]", "[1]", ...
    internal class ListAdapter<T> : ISerializable where T : ISerializable, new()
    {
        public List<T> items;

        public ListAdapter(List<T> items)
        {
            this.items = items;
        }

        public void Serialize(IBasicSerializer serializer, string attribName)
        {
            int count = items != null ? items.Count : 0;

            serializer.StartObject(attribName);
            serializer.Serialize("Count", count);
            for (int i = 0; i < count; i++)
            {
                serializer.Serialize(ElementName(i), items[i]);
            }
            serializer.EndObject(attribName);
        }

        public bool Deserialize(IBasicDeserializer deserializer)
        {
            int count = 0;
            bool success = deserializer.Deserialize("Count", ref count);

            items = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                T item = new T();
                success &= deserializer.Deserialize(ElementName(i), item);
                items.Add(item);
            }

            return success;
        }

        public static string ElementName(int index)
        {
            return "[" + index + "]";
        }
    }

    // Serializes an int array as an object holding "Count" and the elements "[0]", "[1]", ...
    internal class IntArrayAdapter : ISerializable
    {
        public int[] values;

        public IntArrayAdapter(int[] values)
        {
            this.values = values;
        }

        public void Serialize(IBasicSerializer serializer, string attribName)
        {
            int count = values != null ? values.Length : 0;

            serializer.StartObject(attribName);
            serializer.Serialize("Count", count);
            for (int i = 0; i < count; i++)
            {
                serializer.Serialize("[" + i + "]", values[i]);
            }
            serializer.EndObject(attribName);
        }

        public bool Deserialize(IBasicDeserializer deserializer)
        {
            int count = 0;
            bool success = deserializer.Deserialize("Count", ref count);

            values = new int[count];
            for (int i = 0; i < count; i++)
            {
                success &= deserializer.Deserialize("[" + i + "]", ref values[i]);
            }

            return success;
        }
    }
}
