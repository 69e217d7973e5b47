/*
 * Connects the camera that draws the final image to the FinalCompositionManager singleton,
 * creating the manager if needed. It registers itself on enable and unregisters on disable or
 * destroy. Each frame it picks the URP renderer from the camera's renderer list: the full-screen
 * index for one camera texture, or the split-screen index for more.
 */
using Shared;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class FinalCompositionCamera : MonoBehaviour
{
    private FinalCompositionManager manager;
    private UniversalAdditionalCameraData camData;

    public int fullscreenRendererIndex = 1;
    public int splitScreenRendererIndex = 2;
    private int numCameras = 0;

    public FinalCompositionManager Manager
    {
        get { return manager; }
    }

    private void OnEnable()
    {
        if (manager == null)
        {
            // OnEnable runs before Start, so the manager is created here first. Start only repeats
            // the check.
            manager = FinalCompositionManager.Create();
        }
        manager.RegisterCompositionCam(this);
    }

    private void OnDisable()
    {
        if (manager != null)
        {
            manager.UnregisterCompositionCam(this);
        }
    }

    private void OnDestroy()
    {
        if (manager != null)
        {
            manager.UnregisterCompositionCam(this);
        }
    }

    private void Start()
    {
        if (manager == null)
        {
            manager = FinalCompositionManager.Create();
        }

        
        camData = GetComponent<UniversalAdditionalCameraData>();
    }

    // Update is called once per frame
    void Update()
    {
        int numCams = manager.NumCamTextures;
        // The renderer is switched only when the texture count changes. With zero textures the
        // count is recorded but the renderer is left as it was.
        if (numCameras != numCams)
        {
            numCameras = numCams;
            if (numCams == 1)
            {
                camData.SetRenderer(fullscreenRendererIndex);
            }
            else if (numCams > 1)
            {
                camData.SetRenderer(splitScreenRendererIndex);
            }
        }
    }
}
