using System;
using UnityEngine;

namespace Shared.Inputs
{
    // The state of a game pad for this frame, read from a Rewired player (whose actions are named after the
    // pad's elements) or from an input type. The previous frame's buttons are kept to find the releases.
    public class GamepadInputs
    {
        public bool aPressed;
        public bool bPressed;
        public bool xPressed;
        public bool yPressed;
        public bool backPressed;
        public bool startPressed;

        public bool aJustReleased;
        public bool bJustReleased;
        public bool xJustReleased;

        public bool dpadLeft;
        public bool dpadRight;
        public bool dpadUp;
        public bool dpadDown;

        public bool leftShoulder;
        public bool rightShoulder;

        public float leftStickHorizontal;
        public float leftStickVertical;
        public float rightStickHorizontal;
        public float rightStickVertical;
        public float leftTrigger;
        public float rightTrigger;

        // A trigger pulled past this counts as its button (L2/R2) pressed
        private const float TriggerPressedThreshold = 0.5f;

        // The Rewired action of each button is named after it
        private static readonly string[] buttonActions = GetButtonActions();

        private readonly bool[] buttons = new bool[buttonActions.Length];
        private readonly bool[] prevButtons = new bool[buttonActions.Length];
        private int lastUpdateFrame = -1;

        // Local human inputs: the keyboard and game pads
        public static bool IsLocalPlayer(InputType inputType)
        {
            return inputType >= InputType.Keyboard && inputType < InputType.Dummy;
        }

        // Players driven by a person, here or over the network
        public static bool IsHumanPlayer(InputType inputType)
        {
            return IsLocalPlayer(inputType) || inputType == InputType.Online;
        }

        public bool IsButtonJustReleased(GamepadButtonType button)
        {
            int index = (int)button;
            return index >= 0 && index < buttons.Length && prevButtons[index] && !buttons[index];
        }

        // Reads the device behind an input type: the keyboard belongs to player 0, pad N to player N - 1;
        // inputs with no local device (AI, online, replays) read as released.
        public void Update(InputType inputType)
        {
            global::Rewired.Player player = null;
            switch (inputType)
            {
                case InputType.Default:
                case InputType.Keyboard:
                case InputType.KeyboardMouse:
                case InputType.RAW:
                case InputType.Local:
                    player = global::Rewired.ReInput.players.GetPlayer(0);
                    break;

                case InputType.Gamepad:
                case InputType.XBox:
                case InputType.DirectInput:
                case InputType.Gamepad01:
                case InputType.Gamepad02:
                case InputType.Gamepad03:
                case InputType.Gamepad04:
                    int index = inputType >= InputType.Gamepad01 ? inputType - InputType.Gamepad01 : 0;
                    player = global::Rewired.ReInput.players.GetPlayer(index);
                    if (player.controllers.joystickCount == 0)
                    {
                        player = null;
                    }
                    break;
            }
            Update(player);
        }

        public void Update(global::Rewired.Player player)
        {
            // Several updates in one frame keep the same previous state
            int frame = Time.frameCount;
            if (frame != lastUpdateFrame)
            {
                Array.Copy(buttons, prevButtons, buttons.Length);
                lastUpdateFrame = frame;
            }

            leftStickHorizontal = GetAxis(player, "LeftStickHorizontal");
            leftStickVertical = GetAxis(player, "LeftStickVertical");
            rightStickHorizontal = GetAxis(player, "RightStickHorizontal");
            rightStickVertical = GetAxis(player, "RightStickVertical");
            leftTrigger = Mathf.Clamp01(GetAxis(player, "LeftTrigger"));
            rightTrigger = Mathf.Clamp01(GetAxis(player, "RightTrigger"));

            for (int i = 0; i < buttons.Length; ++i)
            {
                buttons[i] = player != null && player.GetButton(buttonActions[i]);
            }
            buttons[(int)GamepadButtonType.L2] |= leftTrigger > TriggerPressedThreshold;
            buttons[(int)GamepadButtonType.R2] |= rightTrigger > TriggerPressedThreshold;

            aPressed = buttons[(int)GamepadButtonType.A];
            bPressed = buttons[(int)GamepadButtonType.B];
            xPressed = buttons[(int)GamepadButtonType.X];
            yPressed = buttons[(int)GamepadButtonType.Y];
            backPressed = buttons[(int)GamepadButtonType.Back];
            startPressed = buttons[(int)GamepadButtonType.Start];
            leftShoulder = buttons[(int)GamepadButtonType.L1];
            rightShoulder = buttons[(int)GamepadButtonType.R1];
            dpadUp = buttons[(int)GamepadButtonType.DPAD_UP];
            dpadDown = buttons[(int)GamepadButtonType.DPAD_DOWN];
            dpadLeft = buttons[(int)GamepadButtonType.DPAD_LEFT];
            dpadRight = buttons[(int)GamepadButtonType.DPAD_RIGHT];

            aJustReleased = IsButtonJustReleased(GamepadButtonType.A);
            bJustReleased = IsButtonJustReleased(GamepadButtonType.B);
            xJustReleased = IsButtonJustReleased(GamepadButtonType.X);
        }

        private static string[] GetButtonActions()
        {
            string[] actions = new string[(int)GamepadButtonType.RightStick + 1];
            for (int i = 0; i < actions.Length; ++i)
            {
                actions[i] = ((GamepadButtonType)i).ToString();
            }
            return actions;
        }

        private static float GetAxis(global::Rewired.Player player, string action)
        {
            return player != null ? player.GetAxis(action) : 0.0f;
        }
    }
}
