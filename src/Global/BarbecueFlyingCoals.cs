/*
 * Spawns coals on a fixed period. Each coal flies from a random point in a source box to a random
 * point in a target box. Update adds frame time to the timer and, once it reaches period, calls
 * CreateFlyingCoal, which draws six random values in a fixed order, pops a pooled coal and hands
 * it both points. Each coal then calls back CreateCoalTarget, CreateCoalExplosion and
 * CoalDeactivated, so activeCoals holds only coals not yet destroyed. Saved state carries just the
 * timer and the seed, and ResetToInitialState releases every tracked coal and reseeds from the
 * element's ID.
 */
using System.Collections.Generic;
using Shared;
using Shared.MultiThread;
using UnityEngine;
using Vehicle;

[System.Serializable]
public class BarbecueFlyingCoalsState : BaseInteractiveElemState
{
    public float timer;                                 //current timer
    /// <summary>
    /// Captured by GetState and written back by ApplyState, so coal positions drawn after a restore
    /// follow the same sequence again.
    /// </summary>
    public ulong randomSeed;                            //random seed to revert to

    public override void CopyFrom(BaseInteractiveElemState otherElem)
    {
        base.CopyFrom(otherElem);

        // The cast uses as, so a state of another type yields null and the field reads below
        // throw.
        BarbecueFlyingCoalsState otherCoals = otherElem as BarbecueFlyingCoalsState;

        timer = otherCoals.timer;
        randomSeed = otherCoals.randomSeed;
    }
}

public class BarbecueFlyingCoals : BaseInteractiveElem
{
    /// <summary>
    /// Passed as both size arguments when each of the three pools is created in Start.
    /// </summary>
    public const int PoolSize = 6;

    /// <summary>
    /// Seconds between coals, compared against the timer that Update accumulates from deltaTime.
    /// </summary>
    public float period = 4f;                               //cooldown per coal

    public GameObject flyingCoalPrefab;                     //coal prefab
    public GameObject flyingCoalExplosionPrefab;            //explosion fx
    public GameObject coalTargetPrefab;                     //target effect

    /// <summary>
    /// Starting timer value; with period 4 and offset 3 the first coal appears after 1 second.
    /// </summary>
    public float initialOffset = 0f;                        //initial state offset

    /// <summary>
    /// Given in local space; OnDrawGizmos and CreateFlyingCoal both map them through this object's
    /// transform.
    /// </summary>
    public Bounds sourceBounds;                             //bounds for sources
    public Bounds targetBounds;                             //bounds for targets

    private bool isDeactivated = false;                     //is deactivated?

    private float timer = 0;                                //curr timer
    /// <summary>
    /// A coal is added when spawned and removed by CoalDeactivated when it is destroyed, or by
    /// ResetToInitialState.
    /// </summary>
    private List<FlyingCoal> activeCoals = new List<FlyingCoal>();  //currently active coals
    private GameObjectPool flyingCoalPool;                  //pool of flying coals
    private GameObjectPool flyingCoalExplosionPool;         //pool of explosions
    private GameObjectPool coalTargetPool;                  //pool of targets
    /// <summary>
    /// Seeded only in ResetToInitialState and ApplyState; each spawned coal consumes six values.
    /// </summary>
    private MultithreadRandom random = new MultithreadRandom();//random sequence

    public override InteractiveElemType Type => InteractiveElemType.FlyingCoals;

    public bool IsDeactivated => isDeactivated;

    private void OnDrawGizmos()
    {
        // Drawing with the local-to-world matrix lets the bounds be drawn with their local center
        // and size.
        Gizmos.matrix = transform.localToWorldMatrix;

        Gizmos.color = new Color(0.0f, 0.75f, 0.25f);
        Gizmos.DrawWireCube(sourceBounds.center, 2f * sourceBounds.extents);

        Gizmos.color = new Color(0.75f, 0f, 0.25f);
        Gizmos.DrawWireCube(targetBounds.center, 2f * targetBounds.extents);
    }

    protected override void Start()
    {
        base.Start();

        timer = initialOffset;
        flyingCoalPool = new GameObjectPool(flyingCoalPrefab, PoolSize, PoolSize);
        flyingCoalExplosionPool = new GameObjectPool(flyingCoalExplosionPrefab, PoolSize, PoolSize);
        coalTargetPool = new GameObjectPool(coalTargetPrefab, PoolSize, PoolSize);
    }
    private void Update()
    {
        if (isDeactivated)
        {
            return;
        }
        float deltaTime = Time.deltaTime;

        timer += deltaTime;
        // The timer is set back to zero rather than reduced by period, so any overshoot is dropped
        // and at most one coal spawns per frame.
        if (timer >= period)
        {
            timer = 0f;

            CreateFlyingCoal();
        }
    }

    public override void DeactivateElement()
    {
        // Only stops new spawns; coals already in flight carry on.
        isDeactivated = true;
    }

    public override void ResetToInitialState()
    {
        // Taking items from the end avoids shifting the list, and each coal is removed before
        // Release returns it to its pool.
        while (activeCoals.Count > 0)
        {
            FlyingCoal activeCoal = activeCoals[activeCoals.Count - 1];
            activeCoals.RemoveAt(activeCoals.Count - 1);
            activeCoal.Release();
        }
        // GetID hashes name, type and position, so an element that has not moved replays the same
        // coal sequence after each reset.
        random.Seed = (ulong)GetID();
        timer = initialOffset;
    }

    public override BaseInteractiveElemState GetState()
    {
        // active is derived from isDeactivated, but ApplyState never reads it back.
        return new BarbecueFlyingCoalsState
        {
            type = Type,
            id = ID,
            active = !isDeactivated,
            timer = timer,
            randomSeed = random.Seed,
        };
    }

    public override void ApplyState(BaseInteractiveElemState elemState)
    {
        BarbecueFlyingCoalsState state = elemState as BarbecueFlyingCoalsState;

        // Only the seed and timer change; coals in flight and the deactivated flag are left as
        // they are.
        random.Seed = state.randomSeed;
        timer = state.timer;
    }

    private void CreateFlyingCoal()
    {
        //create source point
        float randomVal = random.Next - 0.5f;
        // Subtracting 0.5 centres each draw on the box center; for example a draw of 0.75 with
        // size.x 8 gives sX = 0.25 * 8 = 2.
        float sX = randomVal * sourceBounds.size.x;
        randomVal = random.Next - 0.5f;
        float sY = randomVal * sourceBounds.size.y;
        randomVal = random.Next - 0.5f;
        float sZ = randomVal * sourceBounds.size.z;

        // TransformVector applies rotation and scale but not translation, so the offset scales and
        // turns with the box.
        Vector3 startWorldPos = transform.TransformPoint(sourceBounds.center) + transform.TransformVector(new Vector3(sX, sY, sZ));

        //create target point
        randomVal = random.Next - 0.5f;
        // Target draws always follow the three source draws, and this fixed order is what keeps a
        // restored seed reproducible.
        float tX = randomVal * targetBounds.size.x;
        randomVal = random.Next - 0.5f;
        float tY = randomVal * targetBounds.size.y;
        randomVal = random.Next - 0.5f;
        float tZ = randomVal * targetBounds.size.z;

        Vector3 endWorldPos = transform.TransformPoint(targetBounds.center) + transform.TransformVector(new Vector3(tX, tY, tZ));

        //create coal
        GameObject coalObj = flyingCoalPool.Pop();

        // When Pop gives null no coal spawns, but all six random values have already been
        // consumed.
        if (coalObj != null)
        {
            //init coal
            FlyingCoal flyingCoal = coalObj.GetComponent<FlyingCoal>();
            // SetTrajectory calls back CreateCoalTarget, so the target pool is drawn from during
            // this call.
            flyingCoal.SetTrajectory(this, startWorldPos, endWorldPos);
            activeCoals.Add(flyingCoal);
        }
    }

    public void CreateCoalExplosion(Vector3 pos)
    {
        GameObject expObj = flyingCoalExplosionPool.Pop();
        // The explosion is only placed; it is not added to activeCoals or otherwise tracked here.
        expObj.transform.position = pos;
    }

    public void CoalDeactivated(FlyingCoal coal)
    {
        // If the coal is not in the list, List.Remove does nothing.
        activeCoals.Remove(coal);
    }

    public GameObject CreateCoalTarget(Vector3 pos)
    {
        // The target is returned so the coal can keep it and release it in DestroyCoal.
        GameObject targetObj = coalTargetPool.Pop();
        targetObj.transform.position = pos;
        return targetObj;
    }
}
