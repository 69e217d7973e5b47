using System.Collections.Generic;
using UnityEngine;
using Cinemachine;
using Vehicle;
using Shared;
using Shared.DebugInfo;
using Render;

public class CameraManager : MonoBehaviour
{
    //We use this brain component to handle all the cinemachine cameras
    //We define it because we want to activate/deactivate the monobehaviour and not just the camera object
    public CinemachineBrain cinemachineBrain;

    //Camera objects handled by the camera manager
    private RacingCamera[] raceCameras;
    private Camera cinemachineCam;
    private List<Camera> activeCameras = new List<Camera>();

    //Internal booleans
    private bool initialized = false;

    //Others
    private DoubleBufferRenderTexture doubleBuffer;

    public bool Initialized { get { return initialized; } }
    public RacingCamera[] RaceCameras { get { return raceCameras; } }
    public List<Camera> ActiveCameras { get { return activeCameras; } }
    public DoubleBufferRenderTexture DoubleBuffer { get { return doubleBuffer; } }

    private void Awake()
    {
        ObjectTracker.RegisterObject(this);
    }
    private void OnDestroy()
    {
        ObjectTracker.UnregisterObject(this);
    }

    void Start ()
    {
        Init();
    }

    public void Init()
    {
        if (initialized)
        {
            return;
        }

        //We get our racing cameras
        raceCameras = GetComponentsInChildren<RacingCamera>(true);

        //We get and disable our cinemachine camera
        cinemachineCam = cinemachineBrain != null ? cinemachineBrain.OutputCamera : null;
        if (cinemachineCam != null)
        {
            cinemachineCam.gameObject.SetActive(false);
        }

        //We clear the active cameras and add the racing ones
        activeCameras.Clear();
        for (int i = 0; i < raceCameras.Length; ++i)
        { 
            activeCameras.Add(raceCameras[i].GetComponent<Camera>());
        }

        //We get or create the double buffer
        doubleBuffer = GetComponent<DoubleBufferRenderTexture>();
        if (doubleBuffer == null)
        {
            doubleBuffer = FindObjectOfType<DoubleBufferRenderTexture>();

            //If we didn't find a double buffer in the scene, we add the component to this gameobject
            if (doubleBuffer == null)
            {
                doubleBuffer = gameObject.AddComponent<DoubleBufferRenderTexture>();
            }
        }

        initialized = true;
    }

    public void PrepareLocalMultiplayerCameras(List<RaceCar> localPlayers)
    {
        //If there's only 1 local player, we have this camera manager conf
        if (localPlayers.Count <= 1)
        {
            return;
        }

        RacingCamera p1Camera = raceCameras[0];
        GameObject p1CamGo = p1Camera.gameObject;
        GameObject p2CamGo = Instantiate(p1CamGo, p1CamGo.transform.parent);
        p2CamGo.name = "Player 2 Racing Camera";
        RacingCamera p2Camera = p2CamGo.GetComponent<RacingCamera>();

        Camera p1CamComp = p1CamGo.GetComponent<Camera>();
        Camera p2CamComp = p2CamGo.GetComponent<Camera>();

        //We set the Race Camera P2 on top of the Player 1 camera and disable/destroy all components related to the player1 but that are duplicated in the instantiated gameobject
        p2CamComp.depth = p1CamComp.depth - 1;
        var drawHelpP2 = p2CamGo.GetComponent<DrawHelper>();
        if (drawHelpP2 != null)
        {
            //If the DrawHelper registered to the object tracker is from the player 2 camera, register the one from the player 1 camera
            if (ObjectTracker.GetObject<DrawHelper>() == drawHelpP2)
            {
                var drawHelpP1 = p1CamGo.GetComponent<DrawHelper>();
                ObjectTracker.UnregisterObject(drawHelpP2);
                ObjectTracker.RegisterObject(drawHelpP1);
            }
            //destroy the debug draw helper for player 2 camera
            drawHelpP2.enabled = false;
            Destroy(drawHelpP2);
        }
        var debugInfoManagerP2 = p2CamGo.GetComponent<STC2DebugInfoManager>();
        if (debugInfoManagerP2 != null)
        {
            //destroy the debug info manager for player 2 camera
            debugInfoManagerP2.enabled = false;
            Destroy(debugInfoManagerP2);
        }
        var audioListenerP2 = p2CamGo.GetComponent<AudioListener>();
        if (audioListenerP2 != null)
        {
            //destroy the audio listener for player 2 camera
            audioListenerP2.enabled = false;
            Destroy(audioListenerP2);
        }

        //We assign each target to each camera
        p1Camera.target = localPlayers[0];
        p1Camera.RegisterToTargetEvents();
        p1Camera.Reset();

        p2Camera.target = localPlayers[1];
        p2Camera.RegisterToTargetEvents();
        p2Camera.Reset();

        //We set the raceCameras array
        raceCameras = new RacingCamera[] { p1Camera, p2Camera };
        activeCameras = new List<Camera>(2) { p1CamComp, p2CamComp };

        //We divide the screen in vertical halves
        int viewportWidth = Screen.width;
        int viewportHeight = Screen.height / 2;
        activeCameras[0].rect = new Rect(0.0f, 0.5f, 1f, 0.5f);
        activeCameras[1].rect = new Rect(0.0f, 0.0f, 1f, 0.5f);

        //We update the render target both for the highlight objects that are in the camera objects
        HighlightObjectController p1Highlight = p1Camera.GetComponent<HighlightObjectController>();
        HighlightObjectController p2Highlight = p2Camera.GetComponent<HighlightObjectController>();
        p1Highlight.UpdateRenderTarget(viewportWidth, viewportHeight);
        p2Highlight.UpdateRenderTarget(viewportWidth, viewportHeight);
    }

    public RacingCamera GetPlayer1RacingCamera()
    {
        return GetRacingCamera(0);
    }

    public RacingCamera GetRacingCamera(int localPlayerIndex)
    {
        return raceCameras[localPlayerIndex];
    }

    public Camera GetActiveCamera(int localPlayerIndex)
    {
        if (localPlayerIndex >= activeCameras.Count)
        {
            localPlayerIndex = 0;
        }
        return activeCameras[localPlayerIndex];
    }

    public void ActivateRacingCameras()
    {
        //If it's already active, we don't change anything
        if (activeCameras.Count > 0 && activeCameras[0] != raceCameras[0].Cam)
        {
            DeactivateCurrentCameras();
            for (int i = 0; i < raceCameras.Length; ++i)
            {
                raceCameras[i].gameObject.SetActive(true);
                raceCameras[i].Reset();
                activeCameras.Add(raceCameras[i].Cam);
            }
        }
    }

    public void ActivateCinemachineCameras()
    {
        //If it's already active, we don't change anything
        if (activeCameras.Count > 0 && cinemachineCam != null && activeCameras[0] != cinemachineCam)
        {
            DeactivateCurrentCameras();
            cinemachineBrain.gameObject.SetActive(true);
            cinemachineCam.gameObject.SetActive(true);
            activeCameras.Add(cinemachineCam);
        }
    }

    private void DeactivateCurrentCameras()
    {
        for (int i = 0; i < activeCameras.Count; ++i)
        {
            activeCameras[i].gameObject.SetActive(false);
        }
        activeCameras.Clear();
    }

    public void FadeFromColorInAllCams(Color col, float duration)
    {
        foreach (var cam in activeCameras)
        {
            var fade = cam.GetComponent<FadeController>();
            if(fade != null)
            {
                fade.FadeFromColor(col, duration);
            }
        }
    }
    public void FadeToColorInAllCams(Color col, float duration)
    {
        foreach (var cam in activeCameras)
        {
            var fade = cam.GetComponent<FadeController>();
            if (fade != null)
            {
                fade.FadeToColor(col, duration);
            }
        }
    }
}
