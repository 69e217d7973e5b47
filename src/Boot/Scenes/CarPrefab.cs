using UnityEngine;
using Shared.Vehicle;
using Vehicle;

namespace Boot
{
    // A vehicle's car prefab (VehicleInfo.prefab): the rigidbody, the race car with its four wheels, the player
    // logic, the AI, the damage, the visuals and the effects, and the body colliders on layer "Vehicles".
    public static class CarPrefab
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

                GameObject body = SceneBuilder.Child(car.transform, "LowerBody").gameObject;
                body.layer = car.layer;
                BoxCollider box = body.AddComponent<BoxCollider>();
                box.size = new Vector3(1.8f, 0.7f, 4.2f);
                box.center = new Vector3(0.0f, 0.6f, 0.0f);
                raceCar.normalCols = new[] { body };

                Transform wheels = SceneBuilder.Child(car.transform, "Wheels");
                for (int i = 0; i < WheelPositions.Length; i++)
                {
                    WheelVisualInfo wheel = SceneBuilder.Child(wheels, WheelNames[i]).gameObject.AddComponent<WheelVisualInfo>();
                    wheel.transform.localPosition = WheelPositions[i];
                    wheel.wheel = SceneBuilder.Child(wheel.transform, "Mesh");
                }

                car.AddComponent<LogicPlayer>();
                car.AddComponent<AIPlayer>();
                car.AddComponent<RaceCarDestruction>();
                RaceCarVisuals visuals = car.AddComponent<RaceCarVisuals>();
                visuals.visualsRoot = SceneBuilder.Child(car.transform, "Visuals");
                visuals.wheelsRoot = wheels;
                SceneBuilder.Child(car.transform, "Effects").gameObject.AddComponent<VehicleEffectsController>();
                return car;
            }
        }
    }
}
