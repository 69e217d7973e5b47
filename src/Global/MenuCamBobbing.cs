/*
 * Gives a menu camera a slow idle drift. While active, it interpolates the camera between two
 * randomly chosen point transforms over a random duration. When more than one depth-of-field
 * preset exists, it blends the Volume's depth of field along the same curve. MenuBackground starts
 * and stops instances as scenes change, and Update pauses while MenuBackground reports a camera
 * transition, so the two never move the camera at the same time.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

using Shared;
using Shared.Maths;

public class MenuCamBobbing : MonoBehaviour
{
    [System.Serializable]
    public class DoFConfig
    {
        /// <summary>
        /// Writes the blended values into the caller's existing result object, so no new config is
        /// allocated each frame.
        /// </summary>
        public static void Lerp(DoFConfig a, DoFConfig b, float t, ref DoFConfig result)
        {
            result.focusDist = Mathf.Lerp(a.focusDist, b.focusDist, t);
            result.aperture = Mathf.Lerp(a.aperture, b.aperture, t);
            result.focalLength = Mathf.Lerp(a.focalLength, b.focalLength, t);
        }

        public float focusDist = 10.22f;
        public float aperture = 3.0f;
        public float focalLength = 70.0f;
    }

    public new Camera               cam = null;
    public Volume                   postPro  = null;

    /// <summary>
    /// With a single point, PickNextPoint computes (0 + 1) % 1 = 0, so prev and next are the same
    /// point and the camera holds still.
    /// </summary>
    [Tooltip("The points the camera will be moving from/to. Remember that it will always start in the default point: the first one")]
    public Transform[]  points = new Transform[1];
    public float        minMovementTime = 10.0f, maxMovementTime = 15.0f;
    public InterpolationType interpType = InterpolationType.SMOOTH_STEP;

    [Tooltip("The Depth of Field configurations for the post-pro to vary. Remember that it will always start in one, that is, the first one")]
    public DoFConfig[] dofConfigs = null;

    private bool  active      = false;
    /// <summary>
    /// Turning bobbing on or off both reset the depth of field to the first preset. dofConfigs must
    /// be assigned, because its Length is read here.
    /// </summary>
    public bool Active
    {
        get { return active; }
        set
        {
            active = value;
            if (dofConfigs.Length != 0)
                SetDoFConfig(dofConfigs[0]);
        }
    }

    private float timer       = 0.0f;
    private float moveDuration = 10.0f;
    private int   prevPoint   = 0, nextPoint = 0;

    private MenuBackground menuBg = null;

    private DepthOfField dofSettings = null;
    private DoFConfig dofConfig = new DoFConfig();
    private int prevDoF = 0, nextDoF = 0;

    #region MonoBehaviour
    private void Start()
    {
        // If StartBobbing is called before this Start runs, menuBg is still null and StartBobbing
        // skips its initial snap.
        menuBg = Object.FindObjectOfType<MenuBackground>();

        // Check if we have DoF with our profile
        dofSettings = null;
        // Stops at the first profile component that casts to DepthOfField. If there is none,
        // dofSettings stays null and SetDoFConfig does nothing.
        for (int i = 0; dofSettings == null && i < postPro.profile.components.Count; ++i)
        {
            var postProCmp = postPro.profile.components[i];
            dofSettings = postProCmp as DepthOfField;
        }
    }
    private void Update()
    {
        if (!active)
            return;

        // Wait until camera transition has finished
        if (menuBg.IsCameraTransitioning)
            return;

        float dt = Time.deltaTime;
        timer += dt;

        // Once a segment ends, the next pair starts at the point just reached and the timer resets
        // to 0. The n computed below then starts the new segment from its beginning.
        if (timer >= moveDuration)
            PickNextPoint();

        // Update camera pos/rot
        float n = Mathf.Clamp01(timer / moveDuration);
        float evalTime = BasicInterpolation.Interpolate(interpType, n);

        Vector3 camPos = Vector3.Lerp(points[prevPoint].position, points[nextPoint].position, evalTime);
        Quaternion camRot = Quaternion.Slerp(points[prevPoint].rotation, points[nextPoint].rotation, evalTime);

        cam.transform.position = camPos;
        cam.transform.rotation = camRot;

        // Update Depth of Field if needed
        if (dofConfigs.Length > 1)
        {
            DoFConfig.Lerp(dofConfigs[prevDoF], dofConfigs[nextDoF], evalTime, ref dofConfig);
            SetDoFConfig(dofConfig);
        }
    }
    #endregion

    #region Core
    public void StartBobbing()
    {
        // Setting nextPoint to 0 makes PickNextPoint copy it into prevPoint. The first segment
        // therefore starts at points[0], the pose the camera is snapped to.
        nextPoint = 0;

        // Place cam as first thing, before interpolating
        if (menuBg != null && !menuBg.IsCameraTransitioning)
        {
            cam.transform.position = points[0].position;
            cam.transform.rotation = points[0].rotation;
        }

        PickNextPoint();

        Active = true;
    }
    public void StopBobbing()
    {
        Active = false;
    }

    private void PickNextPoint()
    {
        prevPoint = nextPoint;
        // The int overload of Random.Range excludes the maximum. A repeat is shifted to the next
        // index with wraparound: with 4 points, prev 3 and a roll of 3, the result is (3 + 1) % 4
        // = 0.
        nextPoint = Random.Range(0, points.Length);
        if (prevPoint == nextPoint)
            nextPoint = (nextPoint + 1) % points.Length;

        if (dofConfigs.Length > 1)
        {
            prevDoF = nextDoF;
            nextDoF = Random.Range(0, dofConfigs.Length);
            if (prevDoF == nextDoF)
                nextDoF = (nextDoF + 1) % dofConfigs.Length;
        }

        // The float overload includes both ends, so each segment lasts between minMovementTime and
        // maxMovementTime seconds.
        moveDuration = Random.Range(minMovementTime, maxMovementTime);
        timer = 0.0f;
    }

    /// <summary>
    /// Override also turns on each parameter's override state, so the profile's values replace the
    /// defaults.
    /// </summary>
    private void SetDoFConfig(DoFConfig config)
    {
        if (postPro == null || dofSettings == null)
            return;

        dofSettings.focusDistance.Override(config.focusDist);
        dofSettings.focalLength.Override(config.focalLength);
        dofSettings.aperture.Override(config.aperture);
    }
    #endregion
}
