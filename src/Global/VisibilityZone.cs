/*
 * Box volume listing renderers to hide while a camera is inside it. RestrictedVisibilityCamera
 * tests camera positions with InsideVisibilityZone, and RestrictedVisibilitySystem reads
 * culledObjs. Start also records each listed renderer's layer in a parallel array.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class VisibilityZone : MonoBehaviour
{
    public BoxCollider triggerVol;

    public const string NeverCullTag = "NeverCull";
    public const string GroundLayerName = "Ground";
    public const string EnvironmentLayerName = "ExternalEnvironment";
    public const string CullIgnoreTag = "CullIgnore";

    public List<MeshRenderer> culledObjs = new List<MeshRenderer>();

    PairRendererLayer[] culledObjsWithLayer;
    public PairRendererLayer[] CulledObjsWithLayer
    {
        get
        {
            return culledObjsWithLayer;
        }
    }

    public struct PairRendererLayer
    {
        public MeshRenderer renderer;
        public int layer;

        public PairRendererLayer(MeshRenderer r)
        {
            renderer = r;
            layer = r.gameObject.layer;
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        // Falls back to a BoxCollider on this object when none is assigned.
        if (triggerVol == null)
            triggerVol = GetComponent<BoxCollider>();

        // Same length and order as culledObjs; a null entry leaves a default pair with no renderer
        // and layer 0.
        culledObjsWithLayer = new PairRendererLayer[culledObjs.Count];
        for (int i = culledObjs.Count - 1; i >= 0; --i)
        {
            if (culledObjs[i] != null)
            {
                culledObjsWithLayer[i] = new PairRendererLayer(culledObjs[i]);
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(1, 1, 1);
        Gizmos.matrix = transform.localToWorldMatrix;

        if (triggerVol != null)
            Gizmos.DrawWireCube(triggerVol.center, triggerVol.size);
    }

    public bool InsideVisibilityZone(Vector3 pos)
    {
        // Converts to the collider's local space, so its transform's rotation and scale are
        // handled, then compares each axis with half the box size, borders included. Example: with
        // size (10, 4, 10) and centre zero, local point (5, 0, -3) counts as inside.
        Vector3 p0 = triggerVol.transform.InverseTransformPoint(pos) - triggerVol.center;
        return Mathf.Abs(p0.x) <= 0.5f * triggerVol.size.x && Mathf.Abs(p0.y) <= 0.5f * triggerVol.size.y && Mathf.Abs(p0.z) <= 0.5f * triggerVol.size.z;
    }
}
