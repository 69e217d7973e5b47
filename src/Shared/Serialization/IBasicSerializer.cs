using UnityEngine;

namespace Shared.Serialization
{
    // Writes named values, grouped in named objects.
    public interface IBasicSerializer
    {
        void StartObject(string name);
        void EndObject(string name);

        void Serialize(string name, int value);
        void Serialize(string name, float value);
        void Serialize(string name, bool value);
        void Serialize(string name, string value);
        void Serialize(string name, short value);
        void Serialize(string name, byte value);
        void Serialize(string name, ulong value);
        void Serialize(string name, Vector3 value);
        void Serialize(string name, Quaternion value);

        // Writes a nested object (nothing for null)
        void Serialize(string name, ISerializable value);
    }
}
