using System.Collections.Generic;
using UnityEngine;
using Vehicle;

public class BaseCarPart : MonoBehaviour
{
    public float totalHealth = 100.0f; // to destroy the part
    public ParticleSystem destructionFX; // particle effect to play when destroyed
    public GameObject normalVisuals; // gameobject to turn off the visuals when destroyed
    public List<BaseCarPart> dependencies = new List<BaseCarPart>(); // destroyed when this part is destroyed

    // private and default vars
    protected bool initialized = false; // set it to true when starting bawse
    protected RaceCar car;
    protected float health;
    protected bool isSkeletal;
    protected Vector3 iniLocalPos = new Vector3(0.0f, 0.0f, 0.0f);
    protected Quaternion iniLocalRot = Quaternion.identity;
    protected Vector3 iniLocalScale = new Vector3(1.0f, 1.0f, 1.0f);

    // self init and finish init methods and accessors
    public bool Initialized { get { return initialized; } }
    public RaceCar Car { get { return car; } }
    public float Health { get { return health; } }
    public bool IsDestroyed { get { return health <= 0.0f; } }

    // MonoBehaviour methods
    private void Start() {
        Init();
    }
    protected virtual void Update() { }


    public virtual void Init() {
        if (initialized) { return; }

        car = GetComponentInParent<RaceCar>(); // in parent because it could be on a child game obejct (its visuals)
        health = totalHealth;
        iniLocalPos = normalVisuals.transform.localPosition;
        iniLocalRot = normalVisuals.transform.localRotation;
        iniLocalScale = normalVisuals.transform.localScale;

        isSkeletal = GetComponentInParent<SkinnedMeshRenderer>();
        initialized = true;
    }


    public virtual float DoDamage(float dmg) {
        float dmgDone = 0.0f;
        if (health > 0.0f) {
            dmgDone = Mathf.Min(health, dmg);
            health -= dmg;
            if (health <= 0.0f) {
                TriggerPartDestruction();
            }
        }
        return dmgDone;
    }

    public virtual void TriggerPartDestruction() {
        if (!initialized) { Init(); }

        // trigger dependencies too
        foreach (BaseCarPart part in dependencies) {
            if (!part.IsDestroyed) {
                part.DoDamage(part.totalHealth);
            }
        }

        // play particle effect
        if (destructionFX != null) {
            destructionFX.Play(true);
        }
    }


    public virtual void ResetPart() {
        health = totalHealth;
    }
}
