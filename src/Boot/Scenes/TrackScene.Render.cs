using System.Collections.Generic;
using UnityEngine;

namespace Boot
{
    // The scenery's rendering helpers: the scenery culled while the camera is in the start area, the sky turning from
    // day to night, the casino sign over the start line and its slot machines (the game's casino track is not among
    // the tracks here, so they stand at the start of every track), a scrolling screen, a road pulsing with the music,
    // vertex-animated flags, a glass dome, the corn half-pipe's animation offset, the light-probe generators (editor
    // tools, which switch themselves off in the game), and the development tools (cheats, the frame counter).
    public static partial class TrackScene
    {
        static partial void BuildRender(TrackInfo track)
        {
            Vector3 start = track.layout[0];
            Transform scenery = new GameObject("Scenery").transform;

            VisibilityZone zone = new GameObject("StartAreaVisibilityZone").AddComponent<VisibilityZone>();
            zone.gameObject.layer = LayerMask.NameToLayer("TransparentFX");
            zone.transform.position = start;
            zone.triggerVol = zone.gameObject.AddComponent<BoxCollider>();
            zone.triggerVol.isTrigger = true;
            zone.triggerVol.size = new Vector3(80.0f, 40.0f, 80.0f);
            zone.culledObjs.Add(Renderer(scenery, "FarScenery", -start));

            ProceduralSky sky = new GameObject("ProceduralSky").AddComponent<ProceduralSky>();
            sky.sunLight = SceneBuilder.Child(sky.transform, "Sun").gameObject.AddComponent<Light>();
            sky.cycleDayNight = true;
            sky.skyDayConfigs = new[] { new ProceduralSky.TimeOfDaySky(12, 0), new ProceduralSky.TimeOfDaySky(0, 0) };
            sky.skyDayConfigs[1].config.sunLightDir = new Vector3(0.6f, 0.8f, 0.0f);
            sky.skyDayConfigs[1].config.sunLightIntensity = 0.1f;
            RenderSettings.skybox = new Material(Shader.Find("Skybox/ProceduralSky"));

            CasinoStartLineLightsController sign = Node(scenery, "CasinoStartLineSign", track.layout, 0).AddComponent<CasinoStartLineLightsController>();
            sign.transform.position += 8.0f * Vector3.up;
            sign.lights = new[] { Renderer(sign.transform, "Letters", Vector3.zero), Renderer(sign.transform, "Border", Vector3.zero) };
            sign.neonTubes = Renderer(sign.transform, "NeonTubes", Vector3.zero);

            // The slot machines: the first one animates, the second shows its materials
            Transform machines = SceneBuilder.Child(scenery, "SlotMachines");
            machines.position = start + 20.0f * Vector3.right;
            List<SlotMachineVisualController> main = new List<SlotMachineVisualController> { SlotMachine(machines, 0) };
            SlotMachine(machines, 1);
            machines.gameObject.AddComponent<SlotMachineVisualManager>().mainMachines = main;

            MeshRenderer screen = Renderer(scenery, "ScrollingScreen", start + new Vector3(-20.0f, 5.0f, 0.0f));
            screen.gameObject.AddComponent<UVCrawler>().uvSpeed = new Vector2(0.25f, 0.0f);

            Transform musicRoad = SceneBuilder.Child(scenery, "MusicSpectrumRoad");
            Renderer(musicRoad, "Road Mesh", Vector3.zero);
            musicRoad.gameObject.AddComponent<MusicSpectrumGround>();

            MeshRenderer flags = Renderer(scenery, "Flags", start + new Vector3(0.0f, 0.0f, 15.0f));
            flags.sharedMaterial.SetVector("_MaxAbsMovement", new Vector4(0.5f, 0.5f, 0.5f, 0.0f));
            flags.gameObject.AddComponent<PerVertexAnimController>().numFrames = 30;

            Transform dome = SceneBuilder.Child(scenery, "GlassDome");
            dome.position = start + new Vector3(0.0f, 0.0f, -30.0f);
            Renderer(dome, "Glass", Vector3.zero).sharedMaterial.SetVector("_ProjectionCenter", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
            GlassRefractionProjected glass = dome.gameObject.AddComponent<GlassRefractionProjected>();
            glass.reflectionProbe = SceneBuilder.Child(dome, "ReflectionProbe").gameObject.AddComponent<ReflectionProbe>();
            glass.reflectionProbe.transform.localPosition = new Vector3(0.0f, 3.0f, 0.0f);

            foreach (CornHalfPipe corn in Object.FindObjectsOfType<CornHalfPipe>())
            {
                AnimationTimeOffset offset = corn.movingCorn.AddComponent<AnimationTimeOffset>();
                offset.animator = corn.movingCorn.GetComponent<Animator>();
                offset.timeOffset = 0.5f;
            }

            GameObject probes = new GameObject("LightProbes", typeof(LightProbeGroup));
            LightProbesGenerator generator = probes.AddComponent<LightProbesGenerator>();
            generator.lightProbesRoot = SceneBuilder.Child(probes.transform, "LightProbeGens").gameObject;
            generator.roadReflProbesRoot = SceneBuilder.Child(probes.transform, "RoadReflProbes").gameObject;
            SceneBuilder.Child(generator.lightProbesRoot.transform, "Road").gameObject.AddComponent<RoadLightProbeGen>().road = Object.FindObjectOfType<Road>();
            SceneBuilder.Child(generator.lightProbesRoot.transform, "Cube").gameObject.AddComponent<CubeLightProbeGen>();
            SceneBuilder.Child(generator.lightProbesRoot.transform, "Point").gameObject.AddComponent<PointLightProbeGen>();
            SceneBuilder.Child(generator.lightProbesRoot.transform, "StaticObjs").gameObject.AddComponent<StaticObjsLightProbesGen>();
            GameObject lightmapOnly = SceneBuilder.Child(probes.transform, "StaticLightmapObject").gameObject;
            lightmapOnly.isStatic = true;
            lightmapOnly.AddComponent<StaticLightmapObject>();

            GameObject development = new GameObject("Development");
            development.AddComponent<InGameCheats>();
            development.AddComponent<FrameCounter>();
        }

        static SlotMachineVisualController SlotMachine(Transform parent, int index)
        {
            SlotMachineVisualController machine = SceneBuilder.Child(parent, "SlotMachine" + index).gameObject.AddComponent<SlotMachineVisualController>();
            machine.transform.localPosition = new Vector3(3.0f * index, 0.0f, 0.0f);
            machine.slotMachineLight = SceneBuilder.Child(machine.transform, "Light").gameObject.AddComponent<Light>();
            machine.slotMachineRenderer = Renderer(machine.transform, "Machine", Vector3.zero);
            machine.backgroundRenderer = Renderer(machine.transform, "Background", Vector3.zero);
            machine.prizesZoneRenderer = Renderer(machine.transform, "PrizesZone", Vector3.zero);
            machine.slotRenderers = new MeshRenderer[SlotMachineVisualController.NumSlots];
            for (int i = 0; i < machine.slotRenderers.Length; i++)
            {
                machine.slotRenderers[i] = Renderer(machine.transform, "Slot" + i, Vector3.zero);
            }
            machine.machineLightCols = new[] { Color.red, Color.yellow, Color.cyan };
            machine.emissiveBgTextures = new[] { new Texture2D(64, 64, TextureFormat.RGBA32, false), new Texture2D(64, 64, TextureFormat.RGBA32, false) };
            machine.emissivePrizesTextures = new[] { new Texture2D(64, 64, TextureFormat.RGBA32, false), new Texture2D(64, 64, TextureFormat.RGBA32, false) };
            return machine;
        }

        // A blank mesh drawn with a blank material
        static MeshRenderer Renderer(Transform parent, string name, Vector3 localPosition)
        {
            Transform t = SceneBuilder.Child(parent, name);
            t.localPosition = localPosition;
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            MeshRenderer renderer = t.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            return renderer;
        }
    }
}
