// Stand-in for UnityEngine's Light, LightProbeGroup, LODGroup and ReflectionProbe (Unity engine is not rebuilt; see README).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
    }

    public sealed class LightProbeGroup : Behaviour
    {
    }

    public class LODGroup : Component
    {
    }

    // Keeps its settings; with no renderer a requested render is finished at once.
    public sealed class ReflectionProbe : Behaviour
    {
        private int m_LastRenderId;

        [field: SerializeField] public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        [field: SerializeField] public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        [field: SerializeField] public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        [field: SerializeField] public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        [field: SerializeField] public float blendDistance { get; set; } = 1f;
        [field: SerializeField] public int importance { get; set; } = 1;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;

        public int RenderProbe(RenderTexture targetTexture = null)
        {
            return ++m_LastRenderId;
        }

        public bool IsFinishedRendering(int renderId)
        {
            return renderId <= m_LastRenderId;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeMode
    {
        Baked = 0,
        Realtime = 1
    }

    public enum ReflectionProbeRefreshMode
    {
        OnAwake = 0,
        ViaScripting = 2
    }

    public enum ReflectionProbeTimeSlicingMode
    {
        AllFacesAtOnce = 0,
        IndividualFaces = 1,
        NoTimeSlicing = 2
    }
}
