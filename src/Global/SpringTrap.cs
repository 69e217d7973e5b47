/*
 * Pooled spring trap placed on the ground. The first car to enter it is thrown into a flipping
 * animation along the trap's normal, except the owner during the first
 * minTimeToTriggerSpringToOwner seconds. Triggering plays the trap animation and a pooled particle
 * effect, and the trap releases itself shortly afterwards. An untriggered trap releases itself
 * after totalDuration. Reset restores the timer and trigger state for reuse.
 */
using UnityEngine;

using Shared;
using Vehicle;

public class SpringTrap : PooledObject {
    public Vehicle.RaceCar Owner {
        get { return owner; }
        set { owner = value; }
    }
    public Vector3 Normal {
        get { return normal; }
        set { normal = value; }
    }

    public float minTimeToTriggerSpringToOwner = 5.0f;
    public float totalDuration = 25.0f;
    public float timeAfterTriggerToDisappear = 0.25f;
    public float flippingAnimDuration = 1.50f;
    public float flippingAnimTimeToStopGoingUp = 0.1f;
    public float flippingAnimTimeForFullGrav = 1.0f;
    public float flippingAnimVelUp = 20.0f;

    public Animator animator = null;

    private bool triggered = false;
    private float timer = 0.0f;
    private Vehicle.RaceCar owner;
    private Vector3 normal = new Vector3(0.0f, 1.0f, 0.0f);

    /// <summary>
    /// Set only in Reset, so the animator trigger in OnTriggerEnter relies on Reset having run
    /// first.
    /// </summary>
    private int triggerTrapHash = 0;

    void Start() {

    }

    void FixedUpdate() {
        float dt = Time.fixedDeltaTime;
        timer += dt;
        // The timer restarts when the trap fires, so timeAfterTriggerToDisappear counts from the
        // trigger, not from placement.
        if ((!triggered && timer >= totalDuration) || 
            (triggered && timer >= timeAfterTriggerToDisappear)) {
            Release();
        }
    }

    private void OnTriggerEnter(Collider other) {
        // Only one car can be flipped per placement.
        if (triggered) return;

        var otherCar = other.GetComponentInParent<Vehicle.RaceCar>();
        // With the default 5 seconds, the owner driving back over its own trap at 3 seconds is
        // ignored, but at 6 seconds it is flipped.
        if (otherCar != null && (owner != otherCar || timer > minTimeToTriggerSpringToOwner)) {
            otherCar.StartFlippingAnimation(normal, flippingAnimDuration, flippingAnimTimeToStopGoingUp, flippingAnimTimeForFullGrav, flippingAnimVelUp);
            triggered = true;
            timer = 0.0f;
            animator.SetTrigger(triggerTrapHash);

            //Start effect
            var effectObj = VehicleManager.Instance.SpringTrapTriggerFXPool.Pop();
            if(effectObj!=null) {
                effectObj.transform.position = transform.position;
                effectObj.transform.rotation = transform.rotation;
                ParticleSystem ps = effectObj.GetComponent<ParticleSystem>();
                // Clearing before playing restarts a pooled effect from the beginning, even if it
                // was still emitting.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.Play(true);
            }
        }
    }

    public override void Reset() {
        if (animator == null) animator = GetComponentInChildren<Animator>();
        triggerTrapHash = Animator.StringToHash("TriggerTrap");

        timer = 0.0f;
        triggered = false;
        animator.ResetTrigger(triggerTrapHash);
    }
}
