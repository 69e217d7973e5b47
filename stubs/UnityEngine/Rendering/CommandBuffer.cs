// Stand-in for UnityEngine.Rendering's CommandBuffer and ShadowCastingMode (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    // No renderer ever executes a command buffer, so recording keeps nothing.
    public class CommandBuffer : IDisposable
    {
        public void Clear() { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count) { }
        public void Dispose() { }
    }
}
