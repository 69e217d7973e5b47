/*
 * Camera component that holds what a highlight pass needs: the selected object's renderers, the
 * followed car's visuals and a half-resolution HDR render target. It registers with
 * FinalCompositionManager on enable and unregisters on disable and on destroy. Start sizes the
 * target from the screen, creates it, looks up the Highlight layer and destroys any leftover child
 * named Highlight Camera. UpdateRenderTarget recreates the target when the halved size changes.
 */
using System.Collections.Generic;
using Rendering;
using Shared;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Vehicle;
using Object = UnityEngine.Object;

[RequireComponent(typeof(Camera))]
public class HighlightObjectController : MonoBehaviour
{
    public Color highlightCol = new Color(1.0f, 1.0f, 1.0f);
    public Color fillCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
    public float borderSize = 1.0f;

    public float diagonalSize = 100.0f;
    public float diagonalAspect = 1.0f;
    public Shader depthShader;

    public const string PostProVolumeName = "Highlight Post Pro Volume";
    public const string HighlightCamObjName = "Highlight Camera";

    private List<int> renderersLayers = new List<int>();
    private GameObject selectedObj;
    private Renderer[] selectedRenderers;
    private RaceCarVisuals carVisuals;
    private Camera currCam;
    private Camera highlightCam;
    /// <summary>
    /// Replaced in InitHighlightCam by the Highlight layer lookup, which gives -1 if no such layer
    /// exists.
    /// </summary>
    private int highlightLayer = 31;
    public RenderTexture renderTarget;
    /// <summary>
    /// -1 means unset; InitHighlightCam then fills it in from the screen size.
    /// </summary>
    private int targetWidth = -1;
    private int targetHeight = -1;
    private Volume postProVolume;

    public RenderTexture RenderTarget
    {
        get => renderTarget;
        set => renderTarget = value;
    }

    public RaceCarVisuals CarVisuals
    {
        get => carVisuals;
        set => carVisuals = value;
    }

    public GameObject SelectedObj
    {
        get => selectedObj;
        set
        {
            // Assigning the current object again does nothing, so renderers are not gathered
            // again.
            if (selectedObj != value)
            {
                selectedObj = value;
                if (selectedObj == null)
                {
                    selectedRenderers = null;
                }
                else
                {
                    RaceCarVisuals raceCarVisuals = selectedObj.GetComponent<RaceCarVisuals>();
                    if (raceCarVisuals == null)
                    {
                        // Includes renderers on inactive children.
                        selectedRenderers = selectedObj.GetComponentsInChildren<Renderer>(true);
                    }
                    else
                    {
                        // For a car, its motion blur renderer list is used instead of every child
                        // renderer.
                        selectedRenderers = raceCarVisuals.MotionBlurRenderers;
                    }
                }
            }
        }
    }

    public Renderer[] SelectedRenderers => selectedRenderers;

    private void OnEnable()
    {
        // Create is used here, while OnDisable and OnDestroy use Instance.
        FinalCompositionManager.Create().RegisterHighlightObjectController(this);
    }

    private void OnDisable()
    {
        FinalCompositionManager.Instance.UnregisterHighlightObjectController(this);
    }

    private void Start()
    {
        Init();
    }

    private void OnDestroy()
    {
        if (renderTarget != null)
        {
            Destroy(renderTarget);
            renderTarget = null;
        }

        // OnDisable runs before OnDestroy, so unregistering happens twice when the object is
        // destroyed while enabled.
        FinalCompositionManager.Instance.UnregisterHighlightObjectController(this);
    }

    private void Init()
    {
        RacingCamera camCtrl = GetComponent<RacingCamera>();
        // The implicit bool on the target also treats a destroyed object as missing.
        if (camCtrl != null && camCtrl.target)
            carVisuals = camCtrl.target.GetComponent<RaceCarVisuals>();

        InitHighlightCam();
    }

    private void InitHighlightCam()
    {
        // Sizes set by an UpdateRenderTarget call before Start are kept; only unset ones fall back
        // to half the screen.
        if (targetWidth <= 0)
        {
            targetWidth = Screen.width / 2;
        }

        if (targetHeight <= 0)
        {
            targetHeight = Screen.height / 2;
        }

        // Creates a new target and stores it in renderTarget.
        CreateRenderTarget();

        highlightLayer = LayerMask.NameToLayer("Highlight");

        Transform camTrans = transform.Find(HighlightCamObjName);
        // Destroy is deferred to the end of the frame, so the old child still exists until then.
        if (camTrans != null)
            Destroy(camTrans.gameObject);
        highlightCam = null;
    }

    public void UpdateRenderTarget(int width, int height)
    {
        // Integer division: a width of 1921 gives 960.
        targetWidth = width / 2;
        targetHeight = height / 2;
        // With no target yet, only the sizes are stored and creation waits for InitHighlightCam.
        if (renderTarget != null)
        {
            if (renderTarget.width != targetWidth || renderTarget.height != targetHeight)
            {
                if (highlightCam != null)
                    highlightCam.targetTexture = null;
                Destroy(renderTarget);
                CreateRenderTarget();
            }
        }
    }

    private RenderTexture CreateRenderTarget()
    {
        var format = RenderTextureFormat.DefaultHDR;

        Logger.LogFormat(LogChannels.Render, "Creating highlight render target with format: {0}. Size {1}x{2}", format, targetWidth, targetHeight);

        // A 16-bit depth buffer; HideAndDontSave keeps it out of the hierarchy and saves, so it
        // must be destroyed by hand, as OnDestroy and UpdateRenderTarget do.
        renderTarget = new RenderTexture(targetWidth, targetHeight, 16, format, RenderTextureReadWrite.Default)
        {
            name = "Highlight Target",
            hideFlags = HideFlags.HideAndDontSave
        };

        return renderTarget;
    }
}
