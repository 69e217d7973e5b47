// Stand-in for UnityEngine's Event (the editor GUI event; only named as a parameter type by a track editing helper) (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public sealed class Event
    {
    }
}
