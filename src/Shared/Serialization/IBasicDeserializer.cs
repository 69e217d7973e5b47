using UnityEngine;

namespace Shared.Serialization
{
    // Reads named values from the current object scope. Every method returns true when the
    // value was found with the right type; otherwise it returns false and leaves the value as it was.
    public interface IBasicDeserializer
    {
        bool Deserialize(string name, ref int value);
        bool Deserialize(string name, ref float value);
        bool Deserialize(string name, ref bool value);
        bool Deserialize(string name, ref string value);
        bool Deserialize(string name, ref short value);
        bool Deserialize(string name, ref byte value);
        bool Deserialize(string name, ref ulong value);
        bool Deserialize(string name, ref Vector3 value);
        bool Deserialize(string name, ref Quaternion value);

        // Enters the nested object called name and lets value read itself from it
        bool Deserialize(string name, ISerializable value);
    }
}
