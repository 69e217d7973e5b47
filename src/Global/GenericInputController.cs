/*
 * Turns human input into car inputs, reading the keyboard directly when the input type is Keyboard
 * and a gamepad through GamepadInputs for any other type. SetInputType can change that type at
 * runtime. Gamepads are read through the Rewired player if one was given, and otherwise by input
 * type. Each UpdateInputs starts from ResetInputs, which also clears the pause request, so every
 * value reflects only the current update. Static helpers map each ActionType to a gamepad button
 * and to the key or button sprite shown in on-screen prompts.
 */
using UnityEngine;
using Shared.Vehicle;
using Shared.Inputs;
using Vehicle;

/// <summary>
/// GenericInputController
/// </summary>
public class GenericInputController : BaseInputController {
    InputType inputType;
    Rewired.Player rewiredPlayer;

    GamepadInputs gamepadInputs;
    bool pauseGame;

    public static bool ConstantThrottle = false;

    //--------------------------------------------------------------------------------------------------------------
    //	Public	:
    //--------------------------------------------------------------------------------------------------------------

    public override InputType Type { get { return inputType; } }

    /// <summary>
    /// Cleared by ResetInputs and set again on each update, so it is true only for updates where
    /// the pause input was read as pressed.
    /// </summary>
    public bool PauseGame {
        get { return pauseGame; }
        set { pauseGame = value; }
    }

    internal GamepadInputs Inputs { get { return gamepadInputs; } }

    public GenericInputController(Car car, InputType inputType, Rewired.Player rewiredPlayer) :
        base(car) {
        this.rewiredPlayer = rewiredPlayer;
        this.inputType = inputType;
        gamepadInputs = new GamepadInputs();
    }

    public override void UpdateInputs() {
        ResetInputs();
        if (inputType != InputType.Keyboard) {
            // A Rewired player, when given, takes priority over reading the device by input type.
            if (rewiredPlayer != null) {
                gamepadInputs.Update(rewiredPlayer);
            } else {
                gamepadInputs.Update(inputType);
            }
            // The right trigger is throttle and the left trigger is brake, each taken as read from
            // the pad.
            throttle = gamepadInputs.rightTrigger;
            brake = gamepadInputs.leftTrigger;

            steering = gamepadInputs.leftStickHorizontal;
            handbrake = gamepadInputs.bPressed;
            triggerPowerUp = gamepadInputs.aPressed;
            forceRespawn = gamepadInputs.yPressed;
            // The right stick sets the look direction; the keyboard path sets it only while Tab is
            // held.
            lookDir.x = gamepadInputs.rightStickHorizontal;
            lookDir.y = gamepadInputs.rightStickVertical;

            pauseGame = gamepadInputs.startPressed;
        } else {
            UpdateKeyboard();
        }
    }

    public void SetInputType(InputType inputType) {
        this.inputType = inputType;
    }

    //--------------------------------------------------------------------------------------------------------------
    //	Private	:
    //--------------------------------------------------------------------------------------------------------------
    
    void UpdateKeyboard() {
        // Handle Throttle
        if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) {
            // Up pushes throttle up and brake down, and Down does the reverse. If the reset leaves
            // both at zero, Up alone ends at throttle 1 and brake 0 after the clamp, Down alone at
            // 0 and 1, and both keys together cancel to 0 and 0.
            throttle += 1.0f;
            brake -= 1.0f;
        }

        if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) {
            throttle -= 1.0f;
            brake += 1.0f;
        }

        // The clamp is needed because the step above can leave either value at -1.
        throttle = Mathf.Clamp01(throttle);
        brake = Mathf.Clamp01(brake);

        // Handle Steering
        if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) {
            // Left is -1 and right is +1, so holding both gives 0 steering.
            steering -= 1.0f;
        }

        if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) {
            steering += 1.0f;
        }

        // Either Control key drifts.
        handbrake = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        triggerPowerUp = Input.GetKey(KeyCode.Space);
        forceRespawn = Input.GetKey(KeyCode.Backspace);

        pauseGame = Input.GetKey(KeyCode.Escape);

        if (Input.GetKey(KeyCode.Tab)) {
            // Tab looks straight back; with no Tab, lookDir keeps whatever ResetInputs left.
            lookDir = new Vector2(0.0f, -1.0f);
        }
    }

    /// <summary>
    /// Extends the base reset so the pause request does not carry over from the previous update.
    /// </summary>
    public override void ResetInputs() {
        base.ResetInputs();
        pauseGame = false;
    }

    /// <summary>
    /// Actions with no mapping return GamepadButtonType.Unknown.
    /// </summary>
    public static GamepadButtonType GetButtonForAction(ActionType action) {
        GamepadButtonType buttonType = GamepadButtonType.Unknown;
        switch (action) {
            case ActionType.Accelerate: buttonType = GamepadButtonType.R2; break;
            case ActionType.Brake: buttonType = GamepadButtonType.L2; break;
            case ActionType.Steer: buttonType = GamepadButtonType.LeftStick; break;
            case ActionType.Drift: buttonType = GamepadButtonType.B; break;
            case ActionType.UsePowerUp: buttonType = GamepadButtonType.A; break;
            case ActionType.Respawn: buttonType = GamepadButtonType.Y; break;
            case ActionType.Pause: buttonType = GamepadButtonType.Start; break;
            case ActionType.LookAround: buttonType = GamepadButtonType.RightStick; break;
            default: break;
        }
        return buttonType;
    }

    public static string GetButtonSpriteNameForAction(ActionType action, InputType inputType) {
        string texture = "";
        // Only Keyboard uses key sprites; every other input type uses controller button sprites.
        if (inputType == InputType.Keyboard) {
            texture = GetKeySpriteNameForAction(action);
        } else {
            texture = GetControllerButtonSpriteNameForAction(action);
        }
        return texture;
    }

    /// <summary>
    /// Names the arrow and special keys only, not the WASD alternatives; unmapped actions give an
    /// empty string.
    /// </summary>
    public static string GetKeySpriteNameForAction(ActionType action) {
        string textureName = "";
        switch (action) {
            case ActionType.Accelerate: textureName = "keyArrowUp"; break;
            case ActionType.Brake: textureName = "keyArrowDown"; break;
            case ActionType.Steer: textureName = "keyArrowsLeftRight"; break;
            case ActionType.Drift: textureName = "keyControl"; break;
            case ActionType.UsePowerUp: textureName = "keySpacebar"; break;
            case ActionType.Respawn: textureName = "keyBackspace"; break;
            case ActionType.Pause: textureName = "keyEscape"; break;
            case ActionType.LookAround: textureName = "keyTab"; break;
            default: textureName = ""; break;
        }
        return textureName;
    }

    public static string GetControllerButtonSpriteNameForAction(ActionType action) {
        return GamepadButtonSpriteNames.GetSpriteNameForButton(GetButtonForAction(action));
    }

    /// <summary>
    /// Goes through the controller sprite lookup for every input type, Keyboard included, and
    /// passes inputType on to UUIButtonIconSprites.
    /// </summary>
    public static Sprite GetButtonSpriteForAction(ActionType action, InputType inputType) {
        return GetControllerButtonSpriteForAction(action, inputType);
    }

    public static Sprite GetControllerButtonSpriteForAction(ActionType action, InputType inputType) {
        GamepadButtonType buttonType = GetButtonForAction(action);
        return Shared.Menus.UUIButtonIconSprites.Instance.GetSpriteForButtonType(buttonType, inputType);
    }
}
