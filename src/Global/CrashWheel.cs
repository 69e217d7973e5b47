/*
 * Sends a detached wheel off spinning and moving with the car, then ResetWheel stops it and snaps
 * it to a given transform.
 */
using UnityEngine;
using Vehicle;

public class CrashWheel : MonoBehaviour
{
    private Rigidbody rb;
    void Start()
    {
        
    }

    public void StartCrash(RaceCar car) {
        rb = GetComponent<Rigidbody>();
        if (rb != null) {
            float carSpeed = car.GroundSpeed; // m/s
            float wheelRadius = car.Wheels[0].wheelCol.radius;
            // At 20 m/s with a 0.35 m radius, this gives about 57.1 rad/s.
            float wheelRotRadPerSec = carSpeed / wheelRadius;
            rb.angularVelocity = new Vector3(
                Mathf.Rad2Deg * wheelRotRadPerSec, 
                0.0f, 
                0.0f
            );
            // Velocity at the wheel's own position, so the car body's rotation is included.
            rb.velocity = car.RB.GetPointVelocity(transform.position);
        }
    }

    public void ResetWheel(Transform resetPos) {
        // stop movement so it's reactivated at rest
        if (rb != null) {
            rb.velocity = new Vector3(0.0f, 0.0f, 0.0f);
            rb.angularVelocity = new Vector3(0.0f, 0.0f, 0.0f);
        }
        // teleport visuals to the corresponding WheelCollider location
        transform.position = resetPos.position;
        transform.rotation = resetPos.rotation;
    }
}
