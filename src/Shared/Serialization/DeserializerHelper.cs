using System.Collections.Generic;

namespace Shared.Serialization
{
    // Reads the collections written by SerializerHelper. When the collection is found it replaces
    // the caller's one (a list keeps its instance and gets new elements); otherwise it is left as it was.
    public static class DeserializerHelper
    {
        public static bool Deserialize<T>(IBasicDeserializer deserializer, string name, ref List<T> values) where T : ISerializable, new()
        {
            var adapter = new ListAdapter<T>(null);
            bool found = deserializer.Deserialize(name, adapter);
            if (adapter.items == null)
            {
                return false;
            }

            if (values == null)
            {
                values = adapter.items;
            }
            else
            {
                values.Clear();
                values.AddRange(adapter.items);
            }

            return found;
        }

        public static bool Deserialize(IBasicDeserializer deserializer, string name, ref int[] values)
        {
            var adapter = new IntArrayAdapter(null);
            bool found = deserializer.Deserialize(name, adapter);
            if (adapter.values == null)
            {
                return false;
            }

            values = adapter.values;
            return found;
        }
    }
}
