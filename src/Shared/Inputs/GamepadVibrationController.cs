using System.Collections.Generic;
using UnityEngine;

namespace Shared.Inputs
{
    // Rumble of the players' game pads. No pad is connected on this machine, so the controller keeps the
    // level each player asked for until its duration is over.
    public class GamepadVibrationController
    {
        private struct Vibration
        {
            public float level;
            public float endTime;
        }

        private static GamepadVibrationController instance;

        // By Rewired player, or by input type for players without one
        private readonly Dictionary<object, Vibration> vibrations = new Dictionary<object, Vibration>();

        public static GamepadVibrationController Create()
        {
            if (instance == null)
            {
                instance = new GamepadVibrationController();
            }
            return instance;
        }

        public void StartVibration(InputType inputType, float level, float duration)
        {
            SetVibration(inputType, level, duration);
        }

        public void StartVibration(global::Rewired.Player player, float level, float duration)
        {
            SetVibration(player, level, duration);
        }

        public void StopVibration(InputType inputType)
        {
            vibrations.Remove(inputType);
        }

        public void StopVibration(global::Rewired.Player player)
        {
            vibrations.Remove(player);
        }

        private void SetVibration(object pad, float level, float duration)
        {
            vibrations[pad] = new Vibration { level = Mathf.Clamp01(level), endTime = Time.realtimeSinceStartup + duration };
        }
    }
}
