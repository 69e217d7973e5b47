/*
 * Grows its trigger from zero to maxScale over timeToFullyGrow, holds for timeToStayFullyGrown,
 * then deactivates until Reset reactivates it; with the defaults the effect lasts 0.5 s.
 * Overlapping cars not on the ignore list get at most one sideways push and yaw torque per fixed
 * step, and other rigidbodies get pushed away from the centre, both fading with distance.
 */
using Shared;
using Shared.Maths;
using System.Collections.Generic;
using UnityEngine;
using Vehicle;

public class ExplosionPhysicsEffect : ResetteableComp
{
    public float explosionCarDuration = 0.2f;

    public float carForceFactor = 1f;

    public float centerForce = 1000000f * 0.25f;
    public float centerTorque = 100000f * 5f;

    public float timeToFullyGrow = 0.25f;
    public float timeToStayFullyGrown = 0.25f;
    public InterpolationType forceInterpType;
    public InterpolationType growInterpType = InterpolationType.ParabolaInverted;

    public float maxScale = 10f;
    public float defaultRadius = 1f;

    private float timer = 0f;

    private List<RaceCar> ignoredCars = new List<RaceCar>();
    private List<RaceCar> carsAffectedThisTick = new List<RaceCar>();

    public List<RaceCar> IgnoredCars => ignoredCars;
    public int NumIgnoredCars => ignoredCars.Count;

    void Start()
    {
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        timer += dt;
        // Cleared every fixed step so a car with several colliders inside the trigger is pushed
        // only once per step.
        carsAffectedThisTick.Clear();

        if (timer >= timeToFullyGrow + timeToStayFullyGrown)
        {
            gameObject.SetActive(false);
        }
        else
        {
            float t = Mathf.Min(1f, timer / timeToFullyGrow);
            float effectiveScale = maxScale * BasicInterpolation.Interpolate(growInterpType, t);
            transform.localScale = new Vector3(effectiveScale, effectiveScale, effectiveScale);
        }
    }

    private void OnTriggerStay(Collider other)
    {
        Rigidbody rb = other.GetComponentInParent<Rigidbody>();
        RaceCar character = other.GetComponentInParent<RaceCar>();
        if (character != null)
        {
            if (!carsAffectedThisTick.Contains(character) && !ignoredCars.Contains(character))
            {
                Vector3 dir = character.transform.position - transform.position;
                // Holds the plain distance, not its square.
                float sqMag = dir.magnitude;
                if (sqMag > Mathf.Epsilon)
                {
                    // Falloff reaches zero at maxScale times defaultRadius; with 10 and 1, a car 5
                    // units away gets 0.5 before forceInterpType shapes it.
                    float zeroOnceMaxScale = Mathf.Max(0f, 1f - sqMag / (maxScale * defaultRadius));
                    float zeroOnceMaxScaleInter = BasicInterpolation.Interpolate(forceInterpType, zeroOnceMaxScale);
                    float curCenterForce = centerForce * zeroOnceMaxScaleInter;

                    dir *= 1f / sqMag;

                    //Force
                    Vector3 carRight = character.transform.right;
                    float dot = Vector3.Dot(dir, carRight);
					// The push runs along the car's own right axis toward the side facing away
					// from the centre, and never drops below half strength even when the centre is
					// straight ahead or behind.
					Vector3 addedForce = carForceFactor * Mathf.Sign(dot) * Mathf.Lerp(0.5f, 1f, Mathf.Abs(dot)) * curCenterForce * carRight;

					float dotFwd = Vector3.Dot(dir, carRight) < 0f ? 1f : -1f;
                    float curCenterTorque = centerTorque * zeroOnceMaxScaleInter;
                    Vector3 addedTorque = new Vector3(0f, dotFwd * curCenterTorque, 0f);

                    character.ApplyExplosionForce(addedForce, addedTorque, explosionCarDuration);
                }

                // The car counts as handled even when it sits at the centre and gets no force.
                carsAffectedThisTick.Add(character);
            }
        }
        else if (rb != null)
        {
            Vector3 dir = rb.transform.position - transform.position;
            float sqMag = dir.magnitude;
            if (sqMag > Mathf.Epsilon)
            {
                float zeroOnceMaxScale = Mathf.Max(0, 1f - sqMag / maxScale);

                // Dividing by the distance cancels the length of dir, so the force is radial with
                // magnitude centerForce times the shaped falloff, which here reaches zero at
                // maxScale alone.
                Vector3 explosionForce = centerForce * BasicInterpolation.Interpolate(forceInterpType, zeroOnceMaxScale) / sqMag * dir;
                rb.AddForce(explosionForce, ForceMode.Force);
            }
        }
    }

    public override void Reset()
    {
        gameObject.SetActive(true);
        timer = 0f;
        // Starting from zero scale lets the next FixedUpdate grow the trigger from nothing.
        transform.localScale = new Vector3(0f, 0f, 0f);

        ignoredCars.Clear();
    }

    public void IgnoreCar(RaceCar c)
    {
        if (!ignoredCars.Contains(c))
        {
            ignoredCars.Add(c);
        }
    }
}
