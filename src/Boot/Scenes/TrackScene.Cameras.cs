using UnityEngine;
using Cinemachine;
using Replay;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Boot
{
    public static partial class TrackScene
    {
        // The camera manager and its racing camera (cloned for player 2 in a split-screen race): its post-process volume
        // (depth of field and motion blur), fades, highlight, the zone culling, the debug hotkeys, a child camera
        // drawn with its lens, the camera showing the final composition, and the replays
        static void BuildCameras()
        {
            GameObject cameras = new GameObject("CameraManager");
            GameObject racingCamera = SceneBuilder.Child(cameras.transform, "RacingCamera").gameObject;
            racingCamera.AddComponent<Camera>();
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<DepthOfField>();
            profile.Add<MotionBlur>();
            racingCamera.AddComponent<Volume>().profile = profile;
            racingCamera.AddComponent<Shared.Cameras.CameraShake>();
            racingCamera.AddComponent<CameraPostProController>();
            racingCamera.AddComponent<HighlightObjectController>();
            racingCamera.AddComponent<FadeController>();
            racingCamera.AddComponent<ForceCamToRenderTarget>();
            racingCamera.AddComponent<RestrictedVisibilityCamera>();
            racingCamera.AddComponent<STC2DebugInfoManager>();
            SceneBuilder.Child(racingCamera.transform, "OverlayCamera").gameObject.AddComponent<Camera>().gameObject.AddComponent<CopyCameraInfo>();
            racingCamera.AddComponent<RacingCamera>().normalBoostPartSystem = SceneBuilder.Child(racingCamera.transform, "normalBoostPartSystem").gameObject.AddComponent<ParticleSystem>();
            CameraManager manager = cameras.AddComponent<CameraManager>();
            cameras.AddComponent<RestrictedVisibilitySystem>();
            GameObject composition = SceneBuilder.Child(cameras.transform, "FinalCompositionCamera").gameObject;
            composition.AddComponent<Camera>();
            composition.AddComponent<UniversalAdditionalCameraData>();
            composition.AddComponent<FinalCompositionCamera>();

            // The replays: the recorder and the player (this version of the game switches both off in their own code), the
            // camera the player cuts to and its virtual camera following the car it is told to
            new GameObject("GameRecorder", typeof(GameRecorder));
            GameObject replays = new GameObject("ReplayManager");
            GameObject cinemachineCamera = SceneBuilder.Child(cameras.transform, "CinemachineCamera").gameObject;
            cinemachineCamera.AddComponent<Camera>();
            manager.cinemachineBrain = cinemachineCamera.AddComponent<CinemachineBrain>();
            GameObject virtualCamera = SceneBuilder.Child(replays.transform, "ReplayVirtualCamera").gameObject;
            virtualCamera.AddComponent<CinemachineVirtualCamera>();
            replays.AddComponent<ReplayManager>().keyframes.Add(new ReplayManager.ReplayKeyframe
            {
                type = ReplayManager.ReplayKeyframeType.ChangeCamFollowTarget, vehicleIndex = 0, camInfo = virtualCamera.AddComponent<SetVehicleTargetToCinemachineCam>()
            });
        }
    }
}
