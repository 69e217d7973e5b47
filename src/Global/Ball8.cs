/*
 * A pooled ball that is pulled down by extra gravity on every physics step. It grows from zero to
 * finalScale over growthDuration and releases itself back to its pool once totalDuration has
 * passed since Reset. Whenever it hits something with a RaceCarDestruction among its parents, it
 * deals extraDamageOnContact and credits the damage to Owner. Reset zeroes the timer and scale so
 * the ball can be reused. Release also pops a breaking particle effect from a separate pool and
 * replays it at the ball's position.
 */
using Shared.Maths;
using UnityEngine;
using Vehicle;

public class Ball8 : Shared.PooledObject
{
    public float growthDuration = 0.5f;
    public InterpolationType growthInterpType = InterpolationType.QuadEaseOut;
    public float finalScale = 40.0f;
    public float totalDuration = 5.0f;
    public float extraGravity = 5.0f;
    public float extraDamageOnContact = 1000.0f;

    public string ball8RollSFX = "Ball8Roll";

    private float timer = 0.0f;
    private bool growing = true;

    private Rigidbody rb = null;

    private RaceCar owner = null;

    public RaceCar Owner
    {
        get { return owner; }
        set { owner = value; }
    }

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;

        timer += dt;

        // ForceMode.Acceleration makes this extra pull independent of the rigidbody's mass, so
        // changing the ball's mass does not change how fast it falls.
        rb.AddForce(extraGravity * Physics.gravity, ForceMode.Acceleration); // Ignore the mass!

        if (growing)
        {
            // normTime runs from 0 to 1 over growthDuration. For example, with 0.5 s and a 0.02 s
            // step, the 13th step has timer 0.26 and normTime 0.52, and the curve's output is then
            // multiplied by finalScale.
            float normTime = Mathf.Clamp01(timer / growthDuration);
            float scale = BasicInterpolation.Interpolate(growthInterpType, normTime) * finalScale;

            transform.localScale = new Vector3(scale, scale, scale);

            // The step that reaches growthDuration has already used normTime 1, so growth stops
            // with the ball at the curve's end value times finalScale.
            growing = timer < growthDuration;
        }
        else if (timer >= totalDuration)
        {
            // The lifetime check only runs once growth has ended, and timer counts from Reset, so
            // totalDuration includes the growth time.
            Release();
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        RaceCarDestruction damageable = collision.collider.GetComponentInParent<RaceCarDestruction>();
        if (damageable != null)
        {
            // Falls back to the ball's own position when the collision reports no contact points.
            Vector3 contactPoint = (collision.contactCount > 0) ? collision.contacts[0].point : this.transform.position;

            damageable.DoDamage(contactPoint, extraDamageOnContact, DamageType.PowerUp, owner);
        }
    }

    public override void Reset()
    {
        growing = true;
        timer = 0.0f;
        // Starting at zero scale keeps the ball invisible until the first FixedUpdate grows it.
        transform.localScale = new Vector3(0.0f, 0.0f, 0.0f);
    }

    public override void Release()
    {
        base.Release();

        GameObject breakingFX = VehicleManager.Instance.Ball8DestructionPool.Pop();
        // When Pop returns null, the ball is still released but no breaking effect is shown.
        if (breakingFX != null)
        {
            breakingFX.transform.position = transform.position;

            ParticleSystem system = breakingFX.GetComponent<ParticleSystem>();
            // Stopping and clearing first wipes particles left over from an earlier use of this
            // pooled effect before it plays again.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.Play(true);
        }
    }
}
