/*
 * Feeds the texture held by a DoubleBufferRenderTexture into every child material that exposes
 * _ScreenReflTex. InitMaterials collects those materials once in Start, and Update reassigns the
 * texture every frame, so a texture rebuilt by Init reaches the materials on the next frame.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Render
{
    public class LastFrameReflections : MonoBehaviour
    {
        public DoubleBufferRenderTexture doubleBuffer;

        public Shader [] shaders;

        int screenReflectionTexId;

        List<Material> reflectionMats = new List<Material>();

        void Start()
        {
            InitMaterials();
        }

        void Update()
        {
            // Before the buffer is initialized this is null, and null is what gets assigned.
            RenderTexture rt = doubleBuffer.LastFrameImage;
            foreach (var mat in reflectionMats)
            {
                mat.SetTexture(screenReflectionTexId, rt);
            }
        }

        public void InitMaterials()
        {
            screenReflectionTexId = Shader.PropertyToID("_ScreenReflTex");

            // Passing true includes renderers on inactive children.
            Renderer [] rendererComponents = GetComponentsInChildren<Renderer>(true);

            reflectionMats.Clear();
            for (int i = 0; i < rendererComponents.Length; ++i)
            {
                // Renderer.materials returns per-renderer instances, so setting the texture
                // affects only these renderers and not the shared material assets.
                Material[] mats = rendererComponents[i].materials;
                foreach (var m in mats)
                {
                    if (IsSensibleMaterial(m))
                    {
                        reflectionMats.Add(m);
                    }
                }
            }
        }

        public bool IsSensibleShader(Shader s)
        {
            return System.Array.Exists(shaders, shader => shader == s);
        }

        public bool IsSensibleMaterial(Material m)
        {
            return m.HasProperty(screenReflectionTexId);
        }
    }
}
