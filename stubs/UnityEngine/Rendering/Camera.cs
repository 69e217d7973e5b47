// Stand-in for UnityEngine's Camera and its enums (Unity engine is not rebuilt; see README).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1
    }

    // Keeps its settings; there is no renderer, so command buffers are not kept and Render() produces no image.
    public class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsOfType<Camera>())
                {
                    if (cam.enabled && cam.gameObject.activeInHierarchy && cam.CompareTag("MainCamera"))
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public float depth { get; set; }
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        [field: SerializeField] public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        [field: SerializeField] public RenderTexture targetTexture { get; set; }
        [field: SerializeField] public bool useOcclusionCulling { get; set; } = true;

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
        public void RemoveAllCommandBuffers() { }
        public void Render() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterEverything = 20
    }
}
