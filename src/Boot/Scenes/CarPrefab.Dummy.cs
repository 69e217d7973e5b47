using System.Reflection;
using UnityEngine;

namespace Boot
{
    public static partial class CarPrefab
    {
        // The dummy car of the destruction event (VehicleManager.dummyCarPrefab, DummyCarManager): a car whose player
        // logic and AI are the dummy ones, which keep it near the player's car
        public static GameObject BuildDummy()
        {
            GameObject car = Build(new VehicleInfo { id = "_DummyCar", paintjobs = new[] { new PaintjobInfo() } });
            Replace<LogicPlayer, DummyLogicPlayer>(car);
            Replace<AIPlayer, DummyAIPlayer>(car);
            return car;
        }

        // Puts a component of type TDummy in the place of the car's T, with T's settings
        static void Replace<T, TDummy>(GameObject car) where T : Component where TDummy : T
        {
            T original = car.GetComponent<T>();
            TDummy dummy = car.AddComponent<TDummy>();
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                field.SetValue(dummy, field.GetValue(original));
            }
            Object.DestroyImmediate(original);
        }
    }
}
