using UnityEngine;
using Shared.Vehicle;
using Vehicle;

namespace Boot
{
    // A vehicle's car prefab (VehicleInfo.prefab): the rigidbody, the race car with its four wheels, the player
    // logic, the AI, the damage and the parts it breaks, the visuals and the effects, and the body colliders on layer "Vehicles".
    public static partial class CarPrefab
    {
        static readonly Vector3[] WheelPositions =
        {
            new Vector3(-0.8f, 0.35f, 1.3f), new Vector3(0.8f, 0.35f, 1.3f), new Vector3(-0.8f, 0.35f, -1.3f), new Vector3(0.8f, 0.35f, -1.3f)
        };
        static readonly string[] WheelNames = { "WheelFL", "WheelFR", "WheelRL", "WheelRR" };

        public static GameObject Build(VehicleInfo vehicle)
        {
            using (UnityPlayer.PrefabScope())
            {
                GameObject car = new GameObject(vehicle.id);
                car.layer = LayerMask.NameToLayer("Vehicles");
                car.AddComponent<Rigidbody>();
                RaceCar raceCar = car.AddComponent<RaceCar>();

                // The body slides along other cars and walls, and bounces off them as the hard plastic toy it is (the speed a hit
                // leaves between two cars is what RaceCar and RaceCarDestruction read); the wheels' spheres only touch when the
                // suspension bottoms out.
                // The stick-to-ground body takes the normal one's place in StuckToGroundTriggers.
                PhysicMaterial bodyMaterial = new PhysicMaterial { name = "CarBody", dynamicFriction = 0.1f, bounciness = 0.75f };
                raceCar.normalCols = new[] { Body(car, "LowerBody", bodyMaterial) };
                raceCar.stickToGroundCols = new[] { Body(car, "StickToGroundBody", bodyMaterial) };
                raceCar.stickToGroundCols[0].SetActive(false);
                raceCar.wheelsPhysicMat = new PhysicMaterial { name = "CarWheels", dynamicFriction = 0.0f };
                raceCar.crashingCarPhysicMat = new PhysicMaterial { name = "CrashingCar", dynamicFriction = 0.6f, bounciness = 0.2f };

                Transform wheels = SceneBuilder.Child(car.transform, "Wheels");
                // The wheel mesh's height is the wheel's diameter (RaceCar.CreateAndConfigureWheelSim)
                Mesh wheelMesh = new Mesh { name = "Wheel", bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.7f, 0.7f)) };
                WheelVisualInfo[] wheelVisuals = new WheelVisualInfo[WheelPositions.Length];
                for (int i = 0; i < WheelPositions.Length; i++)
                {
                    WheelVisualInfo wheel = SceneBuilder.Child(wheels, WheelNames[i]).gameObject.AddComponent<WheelVisualInfo>();
                    wheel.transform.localPosition = WheelPositions[i];
                    wheel.wheel = SceneBuilder.Child(wheel.transform, "Mesh");
                    wheel.wheel.gameObject.AddComponent<MeshFilter>().sharedMesh = wheelMesh;
                    wheel.wheel.gameObject.AddComponent<MeshRenderer>();
                    wheelVisuals[i] = wheel;
                }

                car.AddComponent<LogicPlayer>();
                // These cars take the tight turns at 60-100 km/h: the AI holds a drift down to 50 km/h (the default, 200 km/h, ends it at once)
                car.AddComponent<AIPlayer>().speedToStopDrifting = 50.0f;
                car.AddComponent<RaceCarDestruction>();
                RaceCarVisuals visuals = car.AddComponent<RaceCarVisuals>();
                visuals.visualsRoot = SceneBuilder.Child(car.transform, "Visuals");
                // The body painted with the paintjob's material (RaceCarVisuals.AssignPaintjob)
                foreach (PaintjobInfo paintjob in vehicle.paintjobs)
                {
                    paintjob.material = Reflective(new Material(Shader.Find(visuals.ValidPaintjobShaders[2])) { name = paintjob.name });
                }
                GameObject body = SceneBuilder.Child(visuals.visualsRoot, "Body").gameObject;
                body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = vehicle.paintjobs[0].material;
                Parts(visuals.visualsRoot, wheelVisuals);
                visuals.wheelsRoot = wheels;
                visuals.frontLeftWheel = wheelVisuals[0];
                visuals.frontRightWheel = wheelVisuals[1];
                visuals.rearLeftWheel = wheelVisuals[2];
                visuals.rearRightWheel = wheelVisuals[3];
                visuals.invulnerabilityMat = new Material(Shader.Find("Vehicle/Vehicle Invulnerability Shader"));
                visuals.eliminatedMat = new Material(Shader.Find("Vehicle/Vehicle Eliminated Shader"));
                VehicleEffectsController effects = SceneBuilder.Child(car.transform, "Effects").gameObject.AddComponent<VehicleEffectsController>();
                BuildLooksAndSounds(vehicle, visuals, body, effects, wheelVisuals);
                return car;
            }
        }

        // The car the menus show in the garage and on the vehicle screens (VehicleInfo.menuPrefab): its looks alone, painted
        // with the paintjob chosen there (MenuBackground)
        public static GameObject BuildMenuCar(VehicleInfo vehicle)
        {
            using (UnityPlayer.PrefabScope())
            {
                GameObject car = new GameObject(vehicle.id + "Showroom");
                RaceCarVisuals visuals = car.AddComponent<RaceCarVisuals>();
                visuals.visualsRoot = SceneBuilder.Child(car.transform, "Visuals");
                visuals.wheelsRoot = SceneBuilder.Child(car.transform, "Wheels");
                SceneBuilder.Child(visuals.visualsRoot, "Body").gameObject.AddComponent<MeshRenderer>().sharedMaterial = vehicle.paintjobs[0].material;
                Decals(vehicle, visuals);
                return car;
            }
        }

        // The paintjobs' decals, the driver, the dents, the coat and drift effects, the sounds and the rumble (CarPrefab.Visuals.cs)
        static partial void BuildLooksAndSounds(VehicleInfo vehicle, RaceCarVisuals visuals, GameObject body, VehicleEffectsController effects, WheelVisualInfo[] wheels);

        // The parts the car's damage is shared among (RaceCarDestruction): bumpers that come off (the front one with the
        // headlights), a bonnet that comes loose and flaps before it comes off, a windscreen that cracks, and the wheels
        static void Parts(Transform visualsRoot, WheelVisualInfo[] wheels)
        {
            DetachablePart frontBumper = Detachable(Part<DetachablePart>(visualsRoot, "FrontBumper", new Vector3(0.0f, 0.4f, 2.1f)), new Vector3(1.8f, 0.3f, 0.3f));
            Detachable(Part<DetachablePart>(visualsRoot, "RearBumper", new Vector3(0.0f, 0.4f, -2.1f)), new Vector3(1.8f, 0.3f, 0.3f));
            foreach (float side in new[] { -1.0f, 1.0f })
            {
                DestructiblePart headlight = Part<DestructiblePart>(frontBumper.transform, side < 0.0f ? "HeadlightL" : "HeadlightR", new Vector3(0.6f * side, 0.2f, 0.0f));
                headlight.totalHealth = 50.0f;
                frontBumper.dependencies.Add(headlight);
            }

            LooseDetachablePart bonnet = Detachable(Part<LooseDetachablePart>(visualsRoot, "Bonnet", new Vector3(0.0f, 0.95f, 1.3f)), new Vector3(1.6f, 0.1f, 1.4f));
            bonnet.flappingVisuals = SceneBuilder.Child(bonnet.transform, "Flapping").gameObject;
            bonnet.flappingVisuals.SetActive(false);
            // Hinged at its back edge, on the windscreen; the time it hangs open wears it off
            LooseVehiclePiece hinge = SceneBuilder.Child(bonnet.flappingVisuals.transform, "Hinge").gameObject.AddComponent<LooseVehiclePiece>();
            hinge.transform.localPosition = new Vector3(0.0f, 0.0f, -0.7f);
            hinge.flappingAxis = Axis.X;
            hinge.flappingRoot = Visual(hinge.transform, "Panel").transform;
            hinge.healthLostPerSecMaxOpen = 10.0f;
            bonnet.flappingActualObj = hinge.flappingRoot;

            BreakableGlassPart windscreen = Part<BreakableGlassPart>(visualsRoot, "Windscreen", new Vector3(0.0f, 1.1f, 0.4f));
            Material glass = Reflective(new Material(Shader.Find("Vehicle/Vehicle Glass")) { name = "Glass" });
            glass.SetFloat("_DestructionProgress", BreakableGlassPart.GlassProgressClean);
            windscreen.normalVisuals.GetComponent<MeshRenderer>().sharedMaterial = glass;

            foreach (WheelVisualInfo wheel in wheels)
            {
                DetachableWheelPart part = wheel.gameObject.AddComponent<DetachableWheelPart>();
                part.normalVisuals = wheel.wheel.gameObject;
                part.wheelRadius = 0.35f;
                part.destroyedVisuals = Debris(wheel.transform, new Vector3(0.3f, 0.7f, 0.7f));
                part.destroyedVisuals.AddComponent<CrashWheel>();
            }
        }

        static T Part<T>(Transform parent, string name, Vector3 position) where T : BaseCarPart
        {
            T part = SceneBuilder.Child(parent, name).gameObject.AddComponent<T>();
            part.transform.localPosition = position;
            part.normalVisuals = Visual(part.transform, "Mesh");
            return part;
        }

        // A detachable part's copy that comes off, popping up
        static T Detachable<T>(T part, Vector3 size) where T : DetachablePart
        {
            part.destroyedVisuals = Debris(part.transform, size);
            part.initialExtraForceMode = ForceMode.VelocityChange;
            part.initialExtraForceLocal = new Vector3(0.0f, 3.0f, 0.0f);
            return part;
        }

        // A part's loose body, hidden until it comes off; on layer VehicleParts, which the cars go through
        static GameObject Debris(Transform part, Vector3 size)
        {
            GameObject debris = Visual(part, "Debris");
            debris.layer = LayerMask.NameToLayer("VehicleParts");
            debris.AddComponent<Rigidbody>().mass = 10.0f;
            debris.AddComponent<BoxCollider>().size = size;
            debris.SetActive(false);
            return debris;
        }

        // A material of the car's shaders that can show the last frame's reflections (RaceCarVisuals switches them on,
        // LastFrameReflections feeds them the frame)
        static Material Reflective(Material material)
        {
            material.SetFloat("_UseScreenReflections", 0.0f);
            material.SetTexture("_ScreenReflTex", null);
            return material;
        }

        static GameObject Visual(Transform parent, string name)
        {
            GameObject visual = SceneBuilder.Child(parent, name).gameObject;
            visual.AddComponent<MeshRenderer>();
            return visual;
        }

        // A body collider on the car's layer
        static GameObject Body(GameObject car, string name, PhysicMaterial material)
        {
            GameObject body = SceneBuilder.Child(car.transform, name).gameObject;
            body.layer = car.layer;
            BoxCollider box = body.AddComponent<BoxCollider>();
            box.size = new Vector3(1.8f, 0.7f, 4.2f);
            box.center = new Vector3(0.0f, 0.6f, 0.0f);
            box.material = material;
            return body;
        }
    }
}
