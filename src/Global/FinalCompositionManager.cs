/*
 * Singleton that holds what the composition camera needs for the final frame. It keeps a list of
 * camera textures with viewport rectangles: one full-screen entry, or two side-by-side halves for
 * two players. It also keeps the registered FinalCompositionCamera, highlight controllers, and
 * half-resolution normals and motion-vector render textures. Create finds or builds the instance,
 * and Start keeps it across scene loads. Motion blur intensity can be set directly or blended
 * toward a target over time in Update.
 */
using System.Collections.Generic;
using Shared;
using UnityEngine;
using UnityEngine.Rendering;

// This monobehaviour manages the final composition of the view cameras
public class FinalCompositionManager : MonoBehaviour
{
    public List<CameraTextureInfo> camTextures = new List<CameraTextureInfo>();
    private List<HighlightObjectController> highlightObjCtrls = new List<HighlightObjectController>(2);
    
    /// <summary>
    /// Set by Create or by Start. A second manager that starts while another is the instance
    /// destroys its own GameObject.
    /// </summary>
    private static FinalCompositionManager instance;
    private bool initialized = false;

    private float motionBlurIntensity = 1.0f;
    private float targetMotionBlurIntensity = 1.0f;
    private float initialMotionBlurIntensity = 1.0f;

    private FinalCompositionCamera compositionCam;
    private RenderTexture normalsRT;
    private RenderTexture motionVectorsRT;
    private bool normalsRTValid;
    private bool motionVectorsRTValid;

    private float timeToReachTargetMotionBlur;
    private float motionBlurTimer;

    public static FinalCompositionManager Instance
    {
        get { return instance; }
    }

    public static FinalCompositionManager Create()
    {
        if (instance == null)
        {
            // An existing manager in the scene is reused before a new GameObject is made. Only a
            // newly made one is initialised here; a found one initialises in its own Start.
            instance = FindObjectOfType(typeof(FinalCompositionManager)) as FinalCompositionManager;
            if (instance == null)
            {
                GameObject managerObj = new GameObject("Final Composition Manager");
                instance = managerObj.AddComponent(typeof(FinalCompositionManager)) as FinalCompositionManager;
                instance.Init();
            }
        }

        return instance;
    }

    public bool Initialized
    {
        get { return initialized; }
    }

    /// <summary>
    /// True only while a composition camera is registered and at least one camera texture has been
    /// set.
    /// </summary>
    public bool Active
    {
        get { return compositionCam != null && camTextures.Count > 0; }
    }

    public FinalCompositionCamera CompositionCamera
    {
        get { return compositionCam; }
    }

    public List<HighlightObjectController> HighlightObjCtrls
    {
        get { return highlightObjCtrls; }
    }
    
    public RenderTexture NormalsRenderTexture
    {
        get { return normalsRT; }
    }

    public RenderTexture MotionVectorsRenderTexture
    {
        get { return motionVectorsRT; }
    }

    public bool NormalsRenderTextureValid
    {
        get { return normalsRTValid; }
        set { normalsRTValid = value; }
    }

    public bool MotionVectorsRenderTextureValid
    {
        get { return motionVectorsRTValid; }
        set { motionVectorsRTValid = value; }
    }

    public float MotionBlurIntensity
    {
        get { return motionBlurIntensity; }
        // Setting the value directly cancels any blend in progress. Start, target and timer all
        // collapse onto the new value, so UpdateMotionBlur leaves it alone.
        set
        {
            motionBlurIntensity = value;
            targetMotionBlurIntensity = value;
            timeToReachTargetMotionBlur = 0;
            initialMotionBlurIntensity = value;
            motionBlurTimer = 0;
        }
    }

    public int NumCamTextures
    {
        get { return camTextures.Count; }
    }

    private void Start()
    {
        // Duplicates remove themselves; the surviving instance is kept across scene loads.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
        Init();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        UpdateMotionBlur(dt);

        // Mark RenderTextures as invalid - they are only valid for a single frame, and must be written to using a new blit operation.
        normalsRTValid = false;
        motionVectorsRTValid = false;
    }

    public void Init()
    {
        // Guarded so that Create and Start can both call it while the render textures are made
        // only once.
        if (initialized)
        {
            return;
        }

        // Create normals render texture
        RenderTextureFormat rtFormat = RenderTextureFormat.ARGBHalf;
        // Half the screen size at creation time, with a 16-bit depth buffer: 1920x1080 gives
        // 960x540. Nothing in this class recreates them if the screen size changes later.
        normalsRT = new RenderTexture(Screen.width / 2, Screen.height / 2, 16, rtFormat);
        motionVectorsRT = new RenderTexture(Screen.width / 2, Screen.height / 2, 16, rtFormat);
        Logger.LogFormat(LogChannels.Render, "Created Normals and Motion Vector render textures. Normals size: {0}x{1}  MV Size: {2}x{3}", normalsRT.width, normalsRT.height, motionVectorsRT.width, motionVectorsRT.height);

        initialized = true;
    }

    public void RegisterCompositionCam(FinalCompositionCamera cam)
    {
        // The last camera to register wins, replacing any earlier one.
        compositionCam = cam;
    }

    public void UnregisterCompositionCam(FinalCompositionCamera cam)
    {
        // Only the registered camera can clear itself, so a stale camera being disabled cannot
        // drop a newer one.
        if (compositionCam == cam)
        {
            compositionCam = null;
        }
    }

    // Set the final composition color texture to be displayed by the composition camera to the given RenderTexture
    public void SetMainCameraInfo(RenderTexture camRenderTex)
    {
        // If one-player mode is already set, the single slot is overwritten. Any other count, 0 or
        // 2, is cleared and rebuilt as one full-viewport entry.
        if (camTextures.Count == 1)
        {
            camTextures[0] = new CameraTextureInfo(camRenderTex);
        }
        else
        {
            camTextures.Clear();
            CameraTextureInfo material = new CameraTextureInfo(camRenderTex);
            camTextures.Add(material);
        }
    }

    public void SetTwoPlayersCamInfo(RenderTexture player1CamInfo, RenderTexture player2CamInfo)
    {
        // Player 1 fills the left half (x from 0 to 0.5) and player 2 the right half (x from 0.5
        // to 1), both at full height. Two existing slots are overwritten in place rather than
        // rebuilt.
        if (camTextures.Count == 2)
        {
            camTextures[0] = new CameraTextureInfo(player1CamInfo, new Vector2(0, 0), new Vector2(0.5f, 1f));
            camTextures[1] = new CameraTextureInfo(player2CamInfo, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f));
        }
        else
        {
            camTextures.Clear();
            CameraTextureInfo p1CamInfo = new CameraTextureInfo(player1CamInfo, new Vector2(0, 0), new Vector2(0.5f, 1f));
            camTextures.Add(p1CamInfo);

            CameraTextureInfo p2CamInfo = new CameraTextureInfo(player2CamInfo, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f));
            camTextures.Add(p2CamInfo);
        }
    }

    public void ResetMotionBlur()
    {
        MotionBlurIntensity = 1.0f;
    }

    public void StartChangingMotionBlur(float motionBlurIntensityTarget, float timeToAcquire)
    {
        // The current intensity becomes the blend's start. A time of zero or less applies the
        // target at once, and UpdateMotionBlur then skips it because the time is not positive.
        timeToReachTargetMotionBlur = timeToAcquire;
        targetMotionBlurIntensity = motionBlurIntensityTarget;
        motionBlurTimer = 0;
        initialMotionBlurIntensity = motionBlurIntensity;
        if (timeToAcquire <= 0)
        {
            motionBlurIntensity = motionBlurIntensityTarget;
        }
    }

    private void UpdateMotionBlur(float dt)
    {
        // Linear blend from the start value: going from 1.0 to 0.0 over 2 s gives 0.75 after 0.5
        // s. Once the timer reaches the duration, the value snaps to the target and the blend
        // stops.
        if (timeToReachTargetMotionBlur > 0)
        {
            motionBlurTimer += dt;
            if (motionBlurTimer < timeToReachTargetMotionBlur)
            {
                float percent = motionBlurTimer / timeToReachTargetMotionBlur;
                motionBlurIntensity = Mathf.Lerp(initialMotionBlurIntensity, targetMotionBlurIntensity, percent);
            }
            else
            {
                motionBlurIntensity = targetMotionBlurIntensity;
                timeToReachTargetMotionBlur = 0;
                motionBlurTimer = 0;
            }
        }
    }

    public void RegisterHighlightObjectController(HighlightObjectController highlightCtrl)
    {
        // The same controller is never added twice. Remove below does nothing for a controller
        // that was never registered.
        if (highlightObjCtrls.IndexOf(highlightCtrl) < 0)
        {
            highlightObjCtrls.Add(highlightCtrl);
        }
    }

    public void UnregisterHighlightObjectController(HighlightObjectController highlightCtrl)
    {
        highlightObjCtrls.Remove(highlightCtrl);
    }

    [System.Serializable]
    public struct CameraTextureInfo
    {
        public RenderTexture renderTexture;
        public Vector2 viewportPos;
        public Vector2 viewportSize;

        public CameraTextureInfo(RenderTexture texture) : this(texture, new Vector2(0, 0), new Vector2(1, 1)) { }

        public CameraTextureInfo(RenderTexture texture, Vector2 viewportPos, Vector2 viewportSize)
        {
            this.renderTexture = texture;
            this.viewportPos = viewportPos;
            this.viewportSize = viewportSize;
        }
    }
}
