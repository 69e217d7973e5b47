/*
 * Serializable settings for a blast that shakes nearby cameras. Init must run first to find the
 * CameraManager. TriggerShockwave then adds an External Shakes event to the CameraShake of each
 * active camera closer than noEffectRadius to center.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Shockwave
{
    public Transform center;

    CameraManager camMgr;

    public float maxEffectRadius = 25f;
    public float noEffectRadius = 125f;

    public float shakeIntensity = 1;
    public float shakeFadeInTime = 0.1f;
    public float shakeMaxIntensityDuration = 0.5f;
    public float shakeFadeOutTime = 0.4f;

    public void Init()
    {
        camMgr = Object.FindObjectOfType<CameraManager>();
    }

    public void TriggerShockwave()
    {
        List<Camera> cams = camMgr.ActiveCameras;
        Vector3 centerPos = center.position;

        //update camera shakes if applicable
        for (int i = 0; i < cams.Count; ++i)
        {
            var camShake = cams[i].GetComponent<Shared.Cameras.CameraShake>();
            if (camShake != null)
            {
                Vector3 camPos = camShake.transform.position;
                float dist2 = (centerPos - camPos).sqrMagnitude;

                // Compares squared distances, so cameras out of range skip the square root.
                if (dist2 < noEffectRadius * noEffectRadius)
                {
                    float dist = Mathf.Sqrt(dist2);
                    // Full intensity up to maxEffectRadius, falling linearly to zero at
                    // noEffectRadius. Example with 25 and 125: a camera 75 away gets 1 - 50/100 =
                    // 0.5 times shakeIntensity.
                    float intensity = Mathf.Clamp01(1f - (dist - maxEffectRadius) / (noEffectRadius - maxEffectRadius)) * this.shakeIntensity;
                    
                    camShake.AddShakeEvent("External Shakes", intensity, shakeFadeInTime, shakeMaxIntensityDuration, shakeFadeOutTime);
                }
            }
        }
    }
}
