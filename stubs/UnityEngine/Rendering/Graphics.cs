// Stand-in for UnityEngine's Graphics, Gizmos and RenderSettings (Unity engine is not rebuilt; see README).
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Immediate draws: there is no renderer, so they draw nothing.
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0) { }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null) { }
    }

    // Editor gizmos: the colour and matrix are kept; the draws draw nothing (no renderer, no editor).
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }
}
