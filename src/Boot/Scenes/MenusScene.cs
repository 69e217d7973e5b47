using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using Shared;
using Shared.IO;
using Menus;
using STC2;

namespace Boot
{
    // The menus scene: the game's data objects, the 3D background and the menu canvas, whose MenuManagerUUI runs
    // one screen per MenuScreenType (the front end here, the single race, career and online screens in the
    // other parts of this class).
    public static partial class MenusScene
    {
        public static void Build()
        {
            BuildDataObjects();
            BuildBackground();

            GameObject canvas = new GameObject("Menus", typeof(Canvas));
            new GameObject("EventSystem", typeof(EventSystem));
            MenuManagerUUI manager = canvas.AddComponent<MenuManagerUUI>();
            manager.saveIconPanel = SceneBuilder.Child(canvas.transform, "saveIconPanel").gameObject.AddComponent<Canvas>();
            manager.saveIconPanel.gameObject.SetActive(false);

            BuildFrontEndScreens(canvas.transform);
            BuildSingleRaceScreens(canvas.transform);
            BuildCareerScreens(canvas.transform);
            BuildOnlineScreens(canvas.transform);
        }

        // What the game reads its data from: the cups, the vehicles, the tracks and the music
        static void BuildDataObjects()
        {
            GameObject data = new GameObject("GameData");

            CareerDefinition career = data.AddComponent<CareerDefinition>();
            SceneBuilder.LoadFields(career, SceneBuilder.DataText("Career", "cups.txt"));
            career.eventTypeIcons = BlankTextures((int)RaceType.Count);
            career.eventTypeIconsUpsideDown = BlankTextures((int)RaceType.Count);
            foreach (CareerDefinition.GizmoFaceTextures faces in new[] { career.steelTextures, career.bronzeTextures, career.silverTextures, career.goldTextures })
            {
                faces.albedoOverlay = BlankTextures(1)[0];
                faces.defaultMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            }

            VehicleManager vehicles = data.AddComponent<VehicleManager>();
            SceneBuilder.LoadFields(vehicles, SceneBuilder.DataText("Vehicles", "vehicles.txt"));
            VehicleManager.Create();
            using (UnityPlayer.PrefabScope())
            {
                foreach (FieldInfo field in typeof(PowerUpPrefabs).GetFields())
                {
                    field.SetValue(vehicles.powerUpPrefabs, new GameObject(field.Name));
                }
            }

            LevelManager levels = new GameObject("LevelManager").AddComponent<LevelManager>();
            levels.tracksFile = SceneBuilder.DataText("Tracks", "tracks.txt");

            STC2MusicManager music = new GameObject("STC2MusicManager").AddComponent<STC2MusicManager>();
            SceneBuilder.LoadFields(music, SceneBuilder.DataText("Music", "playlists.txt"));

            data.AddComponent<SaveSystem>();
            data.AddComponent<AsianFontManager>();
            data.AddComponent<GenericUserManager>();
        }

        // Blank placeholders for the art
        static Texture2D[] BlankTextures(int count)
        {
            Texture2D[] textures = new Texture2D[count];
            for (int i = 0; i < count; i++)
            {
                textures[i] = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            }
            return textures;
        }

        // The 3D room behind the menus: the camera and its positions, the cars on show and the cup gizmos
        static void BuildBackground()
        {
            MenuBackground background = new GameObject("MenuBackground").AddComponent<MenuBackground>();
            SceneBuilder.FillUILeaves(background);
            background.menuCamera = SceneBuilder.Child(background.transform, "menuCamera").gameObject.AddComponent<Camera>();
            background.careerGarageConfigCarCamPos = new[] { SceneBuilder.Child(background.transform, "careerGarageConfigCarCamPos") };
            background.careerContinueCupEventPositions = new Transform[CareerDefinition.NumEventsPerCup];
            for (int i = 0; i < background.careerContinueCupEventPositions.Length; i++)
            {
                background.careerContinueCupEventPositions[i] = SceneBuilder.Child(background.transform, "careerContinueCupEvent" + i);
            }
            for (int i = 0; i < background.singleRacePlayerCarPositions.Length; i++)
            {
                background.singleRacePlayerCarPositions[i] = SceneBuilder.Child(background.transform, "singleRacePlayerCar" + i);
            }

            Transform shelf = SceneBuilder.Child(background.transform, "cupGizmos");
            background.cupGizmos = new CupGizmo[12];
            for (int i = 0; i < background.cupGizmos.Length; i++)
            {
                background.cupGizmos[i] = SceneBuilder.Child(shelf, "cupGizmo" + i).gameObject.AddComponent<CupGizmo>();
                background.cupGizmos[i].dropVFX = new GameObject("dropVFX");
            }
        }

        static void BuildFrontEndScreens(Transform canvas)
        {
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<InitialScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<MainMenuScreen>(canvas));
        }
    }
}
