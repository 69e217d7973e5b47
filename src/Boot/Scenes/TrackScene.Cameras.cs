using UnityEngine;

namespace Boot
{
    public static partial class TrackScene
    {
        // The camera manager and its racing camera (cloned for player 2 in a split-screen race)
        static void BuildCameras()
        {
            GameObject cameras = new GameObject("CameraManager");
            GameObject racingCamera = SceneBuilder.Child(cameras.transform, "RacingCamera").gameObject;
            racingCamera.AddComponent<Camera>();
            racingCamera.AddComponent<Shared.Cameras.CameraShake>();
            racingCamera.AddComponent<CameraPostProController>();
            racingCamera.AddComponent<HighlightObjectController>();
            racingCamera.AddComponent<RacingCamera>().normalBoostPartSystem = SceneBuilder.Child(racingCamera.transform, "normalBoostPartSystem").gameObject.AddComponent<ParticleSystem>();
            cameras.AddComponent<CameraManager>();
        }
    }
}
