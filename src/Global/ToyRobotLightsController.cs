/*
 * Cycles the emission map on a child mesh's material through emissionMaps, one step every
 * timeBeforeSwitching seconds. It disables itself when the array is null or empty.
 */
using UnityEngine;

public class ToyRobotLightsController : MonoBehaviour {
    public float timeBeforeSwitching = 1.0f;
    public Texture2D[] emissionMaps;

    private MeshRenderer meshRenderer;

    private int index;
    private float timer;

    private void Start() {
        meshRenderer = GetComponentInChildren<MeshRenderer>();
    }

    private void Update() {
        if(emissionMaps == null || emissionMaps.Length <= 0) {
            enabled = false;
            return;
        }

        float dt = Time.deltaTime;
        timer += dt;
        if (timer >= timeBeforeSwitching) {
            // The index starts at 0, so the first switch shows element 1, or element 0 when there
            // is only one map. Setting the timer back to 0 drops the frame's overshoot.
            index = (index + 1) % emissionMaps.Length;
            timer = 0;
            // Renderer.material gives the renderer its own material instance, so other objects
            // that share the material are not changed.
            meshRenderer.material.SetTexture("_EmissionMap", emissionMaps[index]);
        }
    }
}
