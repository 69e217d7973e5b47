// Stand-in for UnityEngine.Experimental.Rendering.Universal (only imported by the game) (Unity engine is not rebuilt; see README).
namespace UnityEngine.Experimental.Rendering.Universal
{
    // URP's render-objects queue choice, the namespace's smallest real type.
    public enum RenderQueueType
    {
        Opaque = 0,
        Transparent = 1
    }
}
