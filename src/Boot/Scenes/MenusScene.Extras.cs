using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Boot
{
    public static partial class MenusScene
    {
        // At each camera position the camera drifts between it and two points beside it, its depth of field varying
        // (a post-process volume on the camera); the single race and online cars stand on plaques printed with their names.
        static partial void BuildBackgroundExtras(MenuBackground background)
        {
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<DepthOfField>();
            Volume postPro = background.menuCamera.gameObject.AddComponent<Volume>();
            postPro.profile = profile;
            Transform[] camPositions =
            {
                background.initialSceneCamPos, background.singleRaceSelectCarCamPos, background.extrasSceneCamPos, background.onlineSceneCamPos,
                background.onlineGeneralSceneCamPos, background.careerMainMenuCamPos, background.careerSelectCupCamPos, background.careerContinueCupCamPos,
                background.careerFinishedCupCamPos, background.careerGarageCamPos, background.careerGarageConfigCarCamPos[0], background.careerGarageBuyUpgradeCamPos
            };
            foreach (Transform camPos in camPositions)
            {
                MenuCamBobbing bobbing = camPos.gameObject.AddComponent<MenuCamBobbing>();
                bobbing.cam = background.menuCamera;
                bobbing.postPro = postPro;
                bobbing.points = new[] { camPos, SceneBuilder.Child(camPos, "bobLeft"), SceneBuilder.Child(camPos, "bobRight") };
                bobbing.points[1].localPosition = new Vector3(-0.5f, 0.2f, 0.0f);
                bobbing.points[2].localPosition = new Vector3(0.5f, -0.1f, 0.3f);
                bobbing.dofConfigs = new[] { new MenuCamBobbing.DoFConfig(), new MenuCamBobbing.DoFConfig { focusDist = 8.0f, aperture = 4.0f } };
            }

            background.singleRaceCarNames = new[] { NamePlaque(background, "singleRaceCarName0"), NamePlaque(background, "singleRaceCarName1") };
            background.onlineRaceCarName = NamePlaque(background, "onlineRaceCarName");
        }

        static CarBaseNameGenerator NamePlaque(MenuBackground background, string name)
        {
            GameObject plaque = SceneBuilder.Child(background.transform, name).gameObject;
            plaque.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            plaque.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            CarBaseNameGenerator generator = plaque.AddComponent<CarBaseNameGenerator>();
            generator.font = new Font { material = new Material(Shader.Find("GUI/Text Shader")) };
            generator.changeColorsShader = Shader.Find("Hidden/ChangeColors");
            generator.genNormalShader = Shader.Find("Hidden/GenNormal");
            generator.blurPixelShader = Shader.Find("Hidden/BlurPixel");
            generator.processNormalShader = Shader.Find("Hidden/ProcessNormal");
            generator.defaultNormal = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            return generator;
        }
    }
}
