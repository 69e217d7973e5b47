/*
 * Times straight-line acceleration runs for every RaceCar in the scene. Start initializes each car
 * with one shared setup (the default input type and a null rewiredPlayer) and wraps it in a
 * CarInfo that remembers its start point. If defaultCar is set, Start also points the camera and
 * the debug display at it. The clock starts once the first found car's throttle passes 0.1. Each
 * Update then adds frame time and records, per car, when speed and distance milestones were first
 * reached, and DebugRender prints them.
 */
using UnityEngine;
using Game;

public class DragLevelLogic : MonoBehaviour
{ 
    public Vehicle.RaceCar defaultCar;

    public Shared.Inputs.InputType defaultInputType = Shared.Inputs.InputType.DirectInput;

    /// <summary>
    /// Filled in Start in FindObjectsOfType order; cars[0] is the car whose throttle starts the
    /// clock, and it need not be defaultCar.
    /// </summary>
    CarInfo[] cars;

    bool started = false;
    float time;

    void Start()
    {
        PlayerSetupInfo pInfo = new PlayerSetupInfo();
        pInfo.inputType = defaultInputType;
        pInfo.rewiredPlayer = null;

        var foundCars = FindObjectsOfType<Vehicle.RaceCar>();
        cars = new CarInfo[foundCars.Length];

        for (int i = 0; i < cars.Length; ++i)
        {
            var c = foundCars[i];
            c.Init(true, 0, pInfo);
            cars[i] = new CarInfo(c);
        }

        if(defaultCar != null)
        {
            var cam = FindObjectOfType<RacingCamera>();
            if (cam != null)
                cam.target = defaultCar;

            var rm = FindObjectOfType<STC2DebugInfoManager>();
            if (rm != null)
                rm.playerVehicle = defaultCar.transform;
        }
    }

    // Update is called once per frame
    void Update()
    {
        float dt = Time.deltaTime;

        // Latches: once true it stays true, so lifting the throttle later does not pause the
        // clock.
        started = started || cars[0].car.Throttle > 0.1f;
        if(started)
        {
            time += dt;

            foreach (var c in cars)
            {
                float speed = Shared.Utils.MsToKmh(c.car.GroundSpeed);
                var p = c.car.transform.position;
                var d = Vector3.Distance(c.iniPos, p);

                // Each milestone time is overwritten every frame while topSpeed from earlier
                // frames is under its threshold, so it freezes at the first frame whose speed
                // reaches it. Example: if speed first reaches 205 in the frame at 4.2 s, timeTo100
                // stays 4.2. Thresholds are twice the labels, matching the halved speeds shown by
                // DebugRender.
                if (c.topSpeed < 200)
                    c.timeTo100 = time;

                if (c.topSpeed < 300)
                    c.timeTo150 = time;

                if (c.topSpeed < 400)
                    c.timeTo200 = time;

                if (c.topSpeed < 500)
                    c.timeTo250 = time;

                if (c.topSpeed < 600)
                    c.timeTo300 = time;

                // Distance milestones work the same way on the greatest straight-line distance
                // from iniPos so far, not the path length.
                if (c.distance < 100)
                    c.timeHundred = time;

                if (c.distance < 250)
                    c.timeQuarter = time;

                if (c.distance < 500)
                    c.timeHalf = time;

                if (c.distance < 1000)
                    c.timeKm = time;

                // The maxima are updated after the checks, so this frame's time is already stored
                // when a threshold is first passed.
                if (speed >= c.topSpeed)
                    c.topSpeed = speed;

                if(d >= c.distance)
                    c.distance = d;
            }
        }
    }

    void DebugRender()
    {
        Shared.DebugInfo.DrawHelper.DrawTextLine(string.Format("Time: {0:0.00}", time));

        for (int i = 0; i < cars.Length; ++i)
        {
            var info = cars[i];
            float speed = Shared.Utils.MsToKmh(info.car.GroundSpeed);
            // Shown speeds are halved: the first figure is half the km/h value, with the raw value
            // in brackets.
            float speedM = speed * 0.5f;

            Shared.DebugInfo.DrawHelper.DrawTextLine("");
            Shared.DebugInfo.DrawHelper.DrawTextLine(info.car.name);
            Shared.DebugInfo.DrawHelper.DrawTextLine(string.Format("Speed: {0:0.0} ({1:0.0}) - Dist: {2:0.0}", speedM, speed, info.distance));
            Shared.DebugInfo.DrawHelper.DrawTextLine(string.Format("Top Speed: {0:0.0}", 0.5f * info.topSpeed));
            Shared.DebugInfo.DrawHelper.DrawTextLine(string.Format("0-100: {0:0.0} secs, 0-150: {1:0.0} secs, 0-200: {2:0.0} secs, 0-250: {3:0.0} secs, 0-300: {4:0.0} secs", 
                info.timeTo100, info.timeTo150, info.timeTo200, info.timeTo250, info.timeTo300));
            Shared.DebugInfo.DrawHelper.DrawTextLine(string.Format("100m: {0:0.0} secs, 250m: {1:0.0} secs, 500m: {2:0.0} secs, 1Km: {3:0.0} secs",
    info.timeHundred, info.timeQuarter, info.timeHalf, info.timeKm));
        }
    }

    public class CarInfo
    {
        public Vehicle.RaceCar car;

        /// <summary>
        /// Captured when the car is wrapped in Start; it is the reference point for distance.
        /// </summary>
        public Vector3 iniPos;

        public float topSpeed;
        public float distance;

        public float timeTo100;
        public float timeTo150;
        public float timeTo200;
        public float timeTo250;
        public float timeTo300;

        public float timeHundred;
        public float timeQuarter;
        public float timeHalf;
        public float timeKm;

        public CarInfo(Vehicle.RaceCar car)
        {
            this.car = car;
            iniPos = car.transform.position;
        }
    }
}
