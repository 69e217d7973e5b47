/*
 * Trigger volume that calls the car's StartStickingCarToTheGround with this trigger on every
 * physics step in which one of the car's colliders overlaps it. It exposes the first collider
 * among its children, inactive ones included, through Cols.
 */
using UnityEngine;
using Vehicle;

using Shared;
using Shared.Maths;

public class StuckToGroundTrigger : MonoBehaviour {
    public float maxSpeedGravityUp = 5.0f;
    public Vector3 dragFactor = new Vector3(1.0f, 1.0f, 1.0f);
    public bool disableColsWhenGrounded = false;
    public bool disableWrongDirIcon = false;

    private Collider cols;
    public Collider Cols { get { return cols; } }

    private void Start() {
        cols = GetComponentInChildren<Collider>(true);
    }

    private void OnTriggerStay(Collider other) {
        RaceCar car = other.GetComponentInParent<RaceCar>();
        if(car != null) {
            car.StartStickingCarToTheGround(this);
        }
    }

}
