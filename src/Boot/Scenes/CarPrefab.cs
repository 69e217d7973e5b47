using UnityEngine;
using Shared.Vehicle;
using Vehicle;

namespace Boot
{
    // A vehicle's car prefab (VehicleInfo.prefab): the rigidbody, the race car with its four wheels, the player
    // logic, the AI, the damage, the visuals and the effects, and the body colliders on layer "Vehicles".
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

                // The body slides along other cars and walls; the wheels' spheres only touch when the suspension bottoms out.
                // The stick-to-ground body takes the normal one's place in StuckToGroundTriggers.
                PhysicMaterial bodyMaterial = new PhysicMaterial { name = "CarBody", dynamicFriction = 0.1f };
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
                    paintjob.material = new Material(Shader.Find(visuals.ValidPaintjobShaders[2])) { name = paintjob.name };
                }
                SceneBuilder.Child(visuals.visualsRoot, "Body").gameObject.AddComponent<MeshRenderer>().sharedMaterial = vehicle.paintjobs[0].material;
                visuals.wheelsRoot = wheels;
                visuals.frontLeftWheel = wheelVisuals[0];
                visuals.frontRightWheel = wheelVisuals[1];
                visuals.rearLeftWheel = wheelVisuals[2];
                visuals.rearRightWheel = wheelVisuals[3];
                visuals.invulnerabilityMat = new Material(Shader.Find("Vehicle/Vehicle Invulnerability Shader"));
                visuals.eliminatedMat = new Material(Shader.Find("Vehicle/Vehicle Eliminated Shader"));
                SceneBuilder.Child(car.transform, "Effects").gameObject.AddComponent<VehicleEffectsController>();
                return car;
            }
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
