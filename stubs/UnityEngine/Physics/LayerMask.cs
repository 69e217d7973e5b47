// Stand-in for UnityEngine's LayerMask and the project's named-layer table (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // The project's layer names: Unity's built-ins plus the game's layers (indices the code defaults to where known).
        static readonly string[] names = BuildNames();

        [SerializeField] int m_Mask;

        public int value
        {
            get { return m_Mask; }
        }

        public static implicit operator LayerMask(int bits)
        {
            return new LayerMask { m_Mask = bits };
        }

        public static int NameToLayer(string layerName)
        {
            return layerName == null ? -1 : Array.IndexOf(names, layerName);
        }

        // One bit for each layer of the table that is named in layerNames; names of no layer add nothing.
        public static int GetMask(params string[] layerNames)
        {
            int bits = 0;
            for (int layer = 0; layer < names.Length; layer++)
            {
                if (names[layer] != null && Array.IndexOf(layerNames, names[layer]) >= 0)
                {
                    bits |= 1 << layer;
                }
            }
            return bits;
        }

        static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[9] = "Vehicles";
            n[10] = "VehicleParts";
            n[11] = "VehicleNoGroundCollisions";
            n[12] = "Ground";
            n[13] = "Wheels";
            n[14] = "Road";
            n[15] = "Cars";
            n[16] = "CarCrashCol";
            n[17] = "VehicleInvulnerable";
            n[18] = "Grass";
            n[19] = "PowerUps";
            n[20] = "HiddenObjs";
            n[21] = "ExternalEnvironment";
            n[22] = "LensFlareCollider";
            n[31] = "Highlight";
            return n;
        }
    }
}
