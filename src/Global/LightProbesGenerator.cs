/*
 * Holds probe-generation settings on an object that must carry a LightProbeGroup; it disables
 * itself when play starts, so it does no per-frame work.
 */
using UnityEngine;

[RequireComponent(typeof(LightProbeGroup))]
public class LightProbesGenerator : MonoBehaviour {
    // config
    public GameObject lightProbesRoot;
    public GameObject roadReflProbesRoot;

    // components
    public LightProbeGroup LightProbeGroup => GetComponent<LightProbeGroup>();

    private void Start() {
        enabled = false;
    }

    public float reflProbesHeight = 3.0f;
    public float reflProbesDist = 30.0f;
    public int reflProbesResolution = 64;
    public float reflProbesShadowDist = 200.0f;
    public float reflProbesNearPlane = 1.0f;
    public float reflProbesFarPlane = 5000.0f;
}
