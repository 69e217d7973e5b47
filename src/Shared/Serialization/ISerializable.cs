namespace Shared.Serialization
{
    // An object that writes itself into a serializer and reads itself back from a deserializer.
    public interface ISerializable
    {
        // Writes StartObject(attribName), the object's values, then EndObject(attribName).
        void Serialize(IBasicSerializer serializer, string attribName);

        // Reads the object's values; the deserializer is already inside the object's scope.
        // Returns false when some value was missing (the values found are still read).
        bool Deserialize(IBasicDeserializer deserializer);
    }
}
