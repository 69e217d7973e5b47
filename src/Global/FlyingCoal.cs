/*
 * Pooled projectile moved by its own integration rather than by the physics engine. SetTrajectory
 * picks a start velocity meant to reach endPos after predictedFlightDuration under scaled gravity,
 * and FixedUpdate adds gravity to the velocity and then moves the coal. The trigger collider turns
 * on only after timeToIgnoreCols. A trigger hit or the end of the flight calls DestroyCoal, which
 * hides the mesh, asks the origin for an explosion and releases the target. The return to the pool
 * comes timeToWaitForReleaseAfterExplosion later.
 */
using Cinemachine;
using Shared;
using Shared.Maths;
using UnityEngine;

public class FlyingCoal : PooledObject
{
    public Transform coalMesh;
    public ParticleSystem coalFX;

    public float predictedFlightDuration = 2f;
    public float timeToWaitForReleaseAfterExplosion = 1f;
    public float timeToIgnoreCols = 0.5f;
    public float maxAngularVel = 720f;
    public float gravityMultiplier = 1f;

    private float timer = 0f;
    private BarbecueFlyingCoals origin = null;
    private CoalTarget target = null;

    private Collider col;
    private Vector3 vel;
    private Vector3 targetPos;
    private Vector3 angVel;
    private Vector3 eulerAngles;

    public BarbecueFlyingCoals Origin
    {
        get => origin;
        set => origin = value;
    }

    private void FixedUpdate()
    {
        float deltaTime = Time.fixedDeltaTime;

        timer += deltaTime;

        //enable collider
        col.enabled = timer >= timeToIgnoreCols;

        //update velocity
        vel += gravityMultiplier * Physics.gravity * deltaTime;

        //update position
        transform.position += vel * deltaTime;

        //update angle
        eulerAngles += angVel * deltaTime;
        // Sets absolute world Euler angles, ignoring any parent rotation.
        coalMesh.eulerAngles = eulerAngles;

        //the flying part has finished
        if (timer >= predictedFlightDuration + timeToWaitForReleaseAfterExplosion)
        {
            // Release is checked before the destroy step, so if both thresholds are crossed in one
            // step, Release runs first.
            Release();
        }
        // The activeSelf check makes DestroyCoal run at most once per flight, since it hides the
        // mesh.
        if (timer >= predictedFlightDuration && coalMesh.gameObject.activeSelf)
        {
            DestroyCoal();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // The same guards stop a coal that already hit something from being destroyed again when
        // the flight ends.
        if (timer < timeToIgnoreCols || !coalMesh.gameObject.activeSelf)
            return;

        DestroyCoal();
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.15f, 0.8f, 1f);
        Gizmos.DrawWireSphere(targetPos, 5f);
    }

    public override void Init(GameObjectPool pool)
    {
        col = GetComponent<Collider>();
        // As a trigger, contacts raise OnTriggerEnter without a physical response.
        col.isTrigger = true;
        base.Init(pool);
    }

    public override void Reset()
    {
        base.Reset();

        timer = 0f;
        // The collider stays off until FixedUpdate passes timeToIgnoreCols.
        col.enabled = false;
        coalMesh.gameObject.SetActive(true);
        coalFX.Play();
    }

    public override void Release()
    {
        coalFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        base.Release();
    }

    public void SetTrajectory(BarbecueFlyingCoals origin, Vector3 iniPos, Vector3 endPos)
    {
        this.origin = origin;

        targetPos = endPos;

        //pos and rot
        transform.position = iniPos;
        transform.rotation = Quaternion.identity;

        //velocity
        Vector3 displacement = endPos - iniPos;

        //approximate velocity that will come from relative distance
        vel.x = displacement.x / predictedFlightDuration;
        // Horizontal speed is constant, so x and z reach the target exactly at
        // predictedFlightDuration.
        vel.z = displacement.z / predictedFlightDuration;

        //get v component of velocity that will make y=0 at the end of predicted flight
        //using d = v_0 * t - 0.5g * t^2
        //v = d / t + 0.5 g * t
        float gVal = gravityMultiplier * Physics.gravity.y;

        // With displacement.y 0, t 2 and gravity -9.81 this gives 0 - 0.5 * (-9.81) * 2 = 9.81 m/s
        // upward; stepwise integration makes the landing approximate.
        vel.y = displacement.y / predictedFlightDuration - 0.5f * gVal * predictedFlightDuration;

        //angle
        eulerAngles = new Vector3(0f, 0f, 0f);
        // Uses Unity's global Random rather than the origin's seeded sequence, so spin is not
        // reproduced by a state restore.
        angVel = new Vector3(maxAngularVel * Random.value, maxAngularVel * Random.value, maxAngularVel * Random.value);

        // Goes through the Origin property, which reads the origin assigned at the top of this
        // method.
        GameObject targetObj = Origin.CreateCoalTarget(targetPos);
        target = targetObj.GetComponent<CoalTarget>();
    }

    public void DestroyCoal()
    {
        // With no origin the explosion and list removal are skipped, but the mesh is still hidden.
        if (origin != null)
        {
            origin.CreateCoalExplosion(transform.position);
            origin.CoalDeactivated(this);
        }
        coalMesh.gameObject.SetActive(false);
        // StopEmitting lets existing particles fade, whereas Release clears them.
        coalFX.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        target.Release();
    }
}
