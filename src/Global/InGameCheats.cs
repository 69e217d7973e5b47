/*
 * Gamepad button chords that toggle debug settings at runtime. Holding both shoulders with a d-pad
 * direction acts on the scene. Up toggles the RacingCamera's post-processing Volume, down
 * activates or deactivates the camera's target car, and left cycles that car's reflection probe
 * time-slicing mode. Start needs a RacingCamera with a non-null target, since it reads the
 * target's child probe.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class InGameCheats : MonoBehaviour
{
    public float minTimeBetweenButtonPresses = 0.25f;
    float timer = 0f;
    Shared.Inputs.InputType inputType = Shared.Inputs.InputType.DirectInput;
    Shared.Inputs.GamepadInputs inputs = new Shared.Inputs.GamepadInputs();

    Volume camPostPro;
    RacingCamera cam;
    Vehicle.RaceCar car;
    ReflectionProbe carReflProbe;

    // Start is called before the first frame update
    void Start()
    {
        inputType = GameSetupInfo.Instance.DefaultInputType;

        cam = FindObjectOfType<RacingCamera>();
        camPostPro = cam.GetComponent<Volume>();

        car = cam.target;

        carReflProbe = car.GetComponentInChildren<ReflectionProbe>();
    }

    // Update is called once per frame
    void Update()
    {
        float dt = Time.deltaTime;
        timer += dt;

        // Input is not polled until the cooldown has elapsed, and each triggered chord resets it,
        // so a held chord repeats at most every minTimeBetweenButtonPresses seconds. The timer
        // keeps growing while idle, so the first press acts at once.
        if (timer < minTimeBetweenButtonPresses)
            return;

        inputs.Update(inputType);

        //toggle cam post-process on/off
        if (inputs.leftShoulder && inputs.rightShoulder && inputs.dpadUp && camPostPro != null)
        {
            camPostPro.enabled = !camPostPro.enabled;
            timer = 0;
        }
        
        //disable car object for perf considerations
        if (inputs.leftShoulder && inputs.rightShoulder && inputs.dpadDown && car != null)
        {
            // The car reference is kept while the car is inactive, so the same chord reactivates
            // it.
            car.gameObject.SetActive(!car.gameObject.activeSelf);
            timer = 0;
        }

        //set car reflection probe to all frames updates
        if (inputs.leftShoulder && inputs.rightShoulder && inputs.dpadLeft && carReflProbe != null)
        {
            // Cycles AllFacesAtOnce, IndividualFaces, NoTimeSlicing, then back to AllFacesAtOnce.
            switch(carReflProbe.timeSlicingMode)
            {
                case ReflectionProbeTimeSlicingMode.AllFacesAtOnce:
                    carReflProbe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
                    break;
                case ReflectionProbeTimeSlicingMode.IndividualFaces:
                    carReflProbe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
                    break;
                case ReflectionProbeTimeSlicingMode.NoTimeSlicing:
                    carReflProbe.timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
                    break;
            }

            timer = 0;
        }
    }
}
