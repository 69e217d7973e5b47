// Stand-in for UnityEngine's Joint: the type only, no joint solver (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class Joint : Component
    {
    }
}
