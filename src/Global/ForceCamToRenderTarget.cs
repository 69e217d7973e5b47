/*
 * Makes sure its camera renders into a texture, creating a screen-sized one when none is assigned,
 * and exposes both through properties.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class ForceCamToRenderTarget : MonoBehaviour
{
    Camera cam;
    RenderTexture renderTarget;

    public Camera Cam { get { return cam; } }
    public RenderTexture RenderTarget { get { return renderTarget; } }

    void Start () 
	{
        CheckRenderTargetValid();
	}

    private void OnDestroy()
    {
    }

    public void CheckRenderTargetValid()
    {
        cam = GetComponent<Camera>();
        renderTarget = cam.targetTexture;
        if (renderTarget == null)
        {
            int width = Screen.width, height = Screen.height;
            // Created only when the camera has no target; 24 is the depth buffer bit count, and
            // the size is the screen size at the moment of the call.
            renderTarget = new RenderTexture(width, height, 24);
            cam.targetTexture = renderTarget;
            Logger.LogFormat(LogChannels.Render, "Forcing camera {2} to use render target. Size {0} x {1}", width, height, cam.name);
        }
    }
}
