using System;

namespace Shared.Vehicle
{
    // One wheel of a car: its simulation and its visuals
    [Serializable]
    public class Wheel
    {
        public Car car;
        public WheelSim wheelCol;
        public WheelVisualInfo wheelGraphic;
    }
}
