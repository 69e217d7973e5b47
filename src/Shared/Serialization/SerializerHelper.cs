using System.Collections.Generic;

namespace Shared.Serialization
{
    // Writes collections as nested objects ("Count" and "[i]" elements).
    public static class SerializerHelper
    {
        public static void Serialize<T>(IBasicSerializer serializer, string name, List<T> values) where T : ISerializable, new()
        {
            serializer.Serialize(name, new ListAdapter<T>(values));
        }

        public static void Serialize(IBasicSerializer serializer, string name, int[] values)
        {
            serializer.Serialize(name, new IntArrayAdapter(values));
        }
    }
}
