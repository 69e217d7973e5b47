/*
 * A pooled pulse that grows its scalable visuals along an interpolation curve over totalDuration.
 * Each car inside the growing radius, whether a race car other than the owner or an active dummy
 * car, is hit once per use with an EMP slowdown and damage credited to the owner. The first Reset
 * runs Init, which finds the child ExplosionPhysicsEffect, clones the ground and distortion
 * materials and caches shader IDs. Every Reset then restores the timer, hit list and material
 * values. Each physics step updates scale, visuals and hits in that order, and releases the pulse
 * once time runs out, clearing the owner.
 */
using Shared;
using Shared.Maths;
using System.Collections.Generic;
using UnityEngine;

public class EMP : PooledObject
{
    public Transform scalableParent;

    public MeshRenderer groundFX;
    public float groundFXMinRadius;

    public MeshRenderer distortionMesh;

    public float totalDuration = 0.25f;
    public InterpolationType growthInterpType = InterpolationType.QuadEaseOut;
    public float finalScale = 2.0f;
    public float defaultRadius = 11.5f;

    public float damage = 250.0f;

    /// <summary>
    /// AffectCar lerps from maxSlowDown at the start of the pulse to minSlowDown at the end. With
    /// the defaults, cars caught early get 0.2 and late ones approach 0.8.
    /// </summary>
    public float minSlowDown = 0.8f;
    public float maxSlowDown = 0.2f;

    public float groundFXMinVal = 0.5f;
    public float groundFXMaxVal = 0.7f;
    public float groundFXMaxRadius = 1.0f;
    public Color groundFXDefaultCol = new Color(1.0f, 1.0f, 1.0f);
    public float groundFXTimeToFadeColorOff = 0.75f;

    public float timeToStartDistortionFadeOff = 0.75f;
    public float maxDistortion = 0.5f;
    public float minDistortion = 0.25f;

    private bool initialized = false;

    private float timer = 0.0f;

    private float scale = 0.0f;

    /// <summary>
    /// Cars already hit during this use; each car is affected at most once until Reset clears the
    /// list.
    /// </summary>
    private List<Vehicle.RaceCar> affectedPlayers = new List<Vehicle.RaceCar>();

    private Vehicle.RaceCar owner = null;

    private ExplosionPhysicsEffect explosionEffect = null;
    private RaceManager raceMgr = null;

    private Material groundFXMat = null;
    private float groundFXVal = 0.0f;
    private float groundFXRadius = 0.0f;

    private Material heatDistortionMat = null;

    private int intensityValHash = 0;
    private int radiusHash = 0;
    private int emissionColorHash = 0;
    private int minDistortionHash = 0;
    private int maxDistortionHash = 0;


    public Vehicle.RaceCar Owner
    {
        get { return owner; }

        set
        {
            owner = value;

            // Before Init has found the effect, the owner is only stored; Init, Reset or
            // FixedUpdate register it with the effect later.
            if (owner != null && explosionEffect != null)
            {
                explosionEffect.IgnoreCar(owner);
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.75f, 0.1f, 1.0f);
        Gizmos.DrawWireSphere(transform.position, scale * defaultRadius);
    }


    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        timer += dt;

        // Keeps the owner ignored whenever the effect's ignore list is empty, covering an owner
        // set while no car was registered.
        if (explosionEffect.NumIgnoredCars == 0 && owner != null)
        {
            explosionEffect.IgnoreCar(owner);
        }

        // For example, with totalDuration 0.25 and a 0.02 s step, the fifth step has timer 0.1 and
        // normTime 0.4.
        float normTime = Mathf.Clamp01(timer / totalDuration);
        scale = BasicInterpolation.Interpolate(growthInterpType, normTime) * finalScale;

        Vector3 scaleVec = new Vector3(scale, scale, scale);
        scalableParent.localScale = scaleVec;

        UpdateVisuals(dt);
        AffectCarsInArea();

        // Release comes after the hit check, so the final full-scale step still affects cars.
        if (timer >= totalDuration)
        {
            Release();
        }
    }

    private void Init()
    {
        explosionEffect = GetComponentInChildren<ExplosionPhysicsEffect>(true);
        if (owner != null)
        {
            explosionEffect.IgnoreCar(owner);
        }

        // Each EMP writes its per-instance shader values into its own material copies rather than
        // into the materials it started with.
        groundFXMat = new Material(groundFX.material);
        groundFX.material = groundFXMat;

        heatDistortionMat = new Material(distortionMesh.material);
        distortionMesh.material = heatDistortionMat;

        // Property IDs are looked up once here and reused by every SetFloat and SetColor call.
        intensityValHash = Shader.PropertyToID("_IntensityVal");
        radiusHash = Shader.PropertyToID("_Radius");
        emissionColorHash = Shader.PropertyToID("_EmissionColor");
        minDistortionHash = Shader.PropertyToID("_MinDistortion");
        maxDistortionHash = Shader.PropertyToID("_MaxDistortion");

        initialized = true;
    }

    public override void Reset()
    {
        // Init only runs here, so the pulse must be reset before its first FixedUpdate; until then
        // explosionEffect and the materials are null.
        if (!initialized)
        {
            Init();
        }

        timer = 0.0f;
        affectedPlayers.Clear();

        scalableParent.localScale = new Vector3(0.0f, 0.0f, 0.0f);

        explosionEffect.Reset();
        if (owner != null)
        {
            explosionEffect.IgnoreCar(owner);
        }

        groundFXVal = groundFXMinVal;
        groundFXRadius = groundFXMinRadius;
        groundFXMat.SetFloat(intensityValHash, groundFXVal);
        groundFXMat.SetFloat(radiusHash, groundFXRadius);
        groundFXMat.SetColor(emissionColorHash, groundFXDefaultCol);

        heatDistortionMat.SetFloat(minDistortionHash, minDistortion);
        heatDistortionMat.SetFloat(maxDistortionHash, maxDistortion);

        // AffectCarsInArea reads the car lists from this manager.
        raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();
    }

    public override void Release()
    {
        base.Release();
        // Clearing the owner keeps the next use from inheriting the previous car.
        owner = null;
    }

    private void AffectCarsInArea()
    {
        // The radius grows with scale; at full scale 2 with defaultRadius 11.5, cars within 23
        // units are hit.
        float radius = scale * defaultRadius;
        float sqrRadius = radius * radius;
        // Distances are measured from the owner's position rather than this object's, so an owner
        // must be set while the pulse runs.
        Vector3 raceCarPos = owner.transform.position;

        // Player cars first!
        foreach (Vehicle.RaceCar c in raceMgr.Cars)
        {
            if (owner != c && !affectedPlayers.Contains(c))
            {
                float sqrDist = (c.transform.position - raceCarPos).sqrMagnitude;

                if (sqrDist < sqrRadius)
                {
                    AffectCar(c);
                }
            }
        }

        // Next the dummy player cars!
        DummyCarManager dummyMgr = raceMgr.DummyCarMgr;
        if (dummyMgr != null)
        {
            foreach (Vehicle.RaceCar c in dummyMgr.ActiveCars)
            {
                // Dummy cars are not compared against the owner, unlike the race cars above.
                if (!affectedPlayers.Contains(c))
                {
                    float sqrDist = (c.transform.position - raceCarPos).sqrMagnitude;

                    if (sqrDist < sqrRadius)
                    {
                        AffectCar(c);
                    }
                }
            }
        }
    }

    private void AffectCar(Vehicle.RaceCar c)
    {
        float normTime = Mathf.Clamp01(timer / totalDuration);
        // With the defaults, a car caught at timer 0.125 of 0.25 has normTime 0.5 and gets a
        // slowdown of 0.5.
        float slowdown = Mathf.Lerp(maxSlowDown, minSlowDown, normTime);
        c.StartEMPSlowDown(slowdown);

        // The damage originates at this object's position and is credited to the owner.
        c.DestructionController.DoDamage(transform.position, damage, Vehicle.DamageType.PowerUp, owner);

        affectedPlayers.Add(c);
    }

    private void UpdateVisuals(float dt)
    {
        if (owner != null)
        {
            // Points the effect's up axis against the owner's gravity, so it lines up with that
            // car's gravity rather than world up.
            transform.up = -owner.Gravity;
        }

        float normTime = Mathf.Clamp01(timer / totalDuration);
        groundFXVal = Mathf.Lerp(groundFXMinVal, groundFXMaxVal, normTime);
        groundFXRadius = Mathf.Lerp(groundFXMinRadius, groundFXMaxRadius, normTime);

        // The multiplier is the remaining time divided by the fade window, clamped to 0..1. For
        // example, with totalDuration 1 and groundFXTimeToFadeColorOff 0.75 the window is 0.25.
        // The colour stays at full strength until timer 0.75, and at 0.9 it is scaled by 0.4.
        float fadeOutSpeedMul = Mathf.Clamp01((totalDuration - timer) / (totalDuration - groundFXTimeToFadeColorOff));
        Color newEmissionColor = fadeOutSpeedMul * groundFXDefaultCol;

        groundFXMat.SetFloat(intensityValHash, groundFXVal);
        groundFXMat.SetFloat(radiusHash, groundFXRadius);
        groundFXMat.SetColor(emissionColorHash, newEmissionColor);

        // Before timer reaches this point, the distortion values set in Reset stay unchanged.
        // After it, both values scale down linearly to 0 at totalDuration.
        if (timer >= timeToStartDistortionFadeOff)
        {
            normTime = Mathf.Clamp01((totalDuration - timer) / (totalDuration - timeToStartDistortionFadeOff));

            float newMinDistortion = normTime * minDistortion;
            float newMaxDistortion = normTime * maxDistortion;

            heatDistortionMat.SetFloat(minDistortionHash, newMinDistortion);
            heatDistortionMat.SetFloat(maxDistortionHash, newMaxDistortion);
        }
    }
}
