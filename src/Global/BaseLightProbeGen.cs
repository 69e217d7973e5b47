/*
 * Base for components that add light-probe positions to a shared list; each one deactivates its
 * GameObject when play starts.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class BaseLightProbeGen : MonoBehaviour {
    public abstract void GenerateLightProbes(List<Vector3> probes);

    private void Start() {
        gameObject.SetActive(false);
    }

    private void OnDrawGizmosSelected() {
        DrawGizmos();
    }

    protected virtual void DrawGizmos() { }
}
