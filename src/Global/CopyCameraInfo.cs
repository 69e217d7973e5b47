/*
 * Keeps this camera's projection in step with a reference camera, copying projection type,
 * orthographic size, field of view and clip planes every frame.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CopyCameraInfo : MonoBehaviour 
{
    public Camera refCamera;

    Camera cam;

	void Start () 
	{
        // Without a set reference, the nearest Camera above this object is used.
        if (refCamera == null && transform.parent != null)
	    {
	        refCamera = transform.parent.GetComponentInParent<Camera>();
	    }

        cam = GetComponent<Camera>();
	}
	
	void Update () 
	{
        cam.orthographic = refCamera.orthographic;
        cam.orthographicSize = refCamera.orthographicSize;
        cam.fieldOfView = refCamera.fieldOfView;
        cam.nearClipPlane = refCamera.nearClipPlane;
        cam.farClipPlane = refCamera.farClipPlane;
	}
}
