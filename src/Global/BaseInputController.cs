/*
 * Shared base of the AI, human, online and replay input controllers; it only forwards the car to
 * BaseCarInputController.
 */
using UnityEngine;
using Vehicle;
using Shared.Vehicle;

/// <summary>
/// BaseInputController
/// </summary>
public abstract class BaseInputController : BaseCarInputController {
    public BaseInputController(Car car) :
        base(car) {
    }
}
