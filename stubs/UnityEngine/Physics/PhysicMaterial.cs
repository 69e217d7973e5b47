// Stand-in for UnityEngine's PhysicMaterial (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class PhysicMaterial : Object
    {
        // Read by the contact response (averaged between the two colliders, as Unity's default combine does).
        public float dynamicFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }
}
