/*
 * Trigger zone that pushes cars along a fixed direction while they overlap it and for
 * timeToApplyForce seconds afterwards. OnTriggerStay records or refreshes each car with that time,
 * and FixedUpdate applies the force and counts the time down. The force applies only inside a
 * speed window and fades above maxSpeedKmh. The zone also animates a sprite sheet on a renderer's
 * material and draws the force direction as a gizmo arrow.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;

using UnityEngine;

using Vehicle;
using Shared;
using Shared.Maths;

public class SpeedUpZone : MonoBehaviour {
    public const float ArrowScale = 0.001f;

    //Cap speed
    public float minSpeedKmh = 100.0f;
    public float maxSpeedKmh = 600.0f;
    public float extraSpeedKmhToFadeForce = 150.0f;
    public InterpolationType fadeInterpType;

    /// <summary>
    /// Holds both the direction of the force, in the zone's local space, and its strength.
    /// </summary>
    public Vector3 localForceToApply = new Vector3(0.0f, 0.0f, 10000.0f);
    public float timeToApplyForce = 0.06f;

    public float timeToChangeTexture = 0.05f;
    public int spriteSheetNumCols = 4;
    public int spriteSheetNumRows = 4;

    public Renderer speedUpRenderer;

    /// <summary>
    /// Stored by value in a list, so each change is made on a copy and written back.
    /// </summary>
    public struct CarTimeBoosted {
        public RaceCar car;
        public LogicPlayer player;
        public float timeLeftToBoost;

        public CarTimeBoosted(RaceCar car, LogicPlayer player, float timeToBoost) {
            this.car = car;
            this.player = player;
            timeLeftToBoost = timeToBoost;
        }
    }

    protected Material speedUpMat;
    protected float timer = 0.0f;
    /// <summary>
    /// Size of one sprite cell in texture space, fixed at a quarter, which matches the default 4 by
    /// 4 sheet.
    /// </summary>
    protected float matSizeX = 1.0f / 4.0f;
    protected float matSizeY = 1.0f / 4.0f;

    protected List<CarTimeBoosted> carsBeingBoosted = new List<CarTimeBoosted>(8);
    protected int powerUpsLayer = 19;
    protected int spriteIndex = 0;
    protected int mainTexHash = 0;

    protected virtual void Start () {
        powerUpsLayer = LayerMask.NameToLayer("PowerUps");

        mainTexHash = Shader.PropertyToID("_MainTex");

        if (speedUpRenderer != null) {
            // Renderer.material gives this renderer its own material instance, so offset changes
            // affect only this zone.
            speedUpMat = speedUpRenderer.material;
            float sx = 1.0f / spriteSheetNumRows;
            float sy = 1.0f / spriteSheetNumCols;
            speedUpMat.SetTextureScale(mainTexHash, new Vector2(sx, sy));
        }
    }

    protected virtual void OnDrawGizmos() {
        Vector3 org = this.transform.position;

        Gizmos.color = new Color(1.0f, 0.0f, 0.0f);

        Vector3 localDir = this.transform.TransformDirection(localForceToApply);
        // ArrowScale turns force into length, so the default 10000 becomes a 10 unit arrow. The
        // arrow head starts at 80 percent of the length and is 0.2 of the length wide.
        Vector3 dest = org + ArrowScale * localDir;
        float dist = ArrowScale * localDir.magnitude;

        // A horizontal vector perpendicular to the force, used to spread the arrow head.
        Vector3 dirRht = Vector3.Cross(localDir.normalized, new Vector3(0.0f, 1.0f, 0.0f));
        dirRht.Normalize();

        Vector3 destLine = Vector3.Lerp(org, dest, 0.8f);

        Vector3 destLineLeft = destLine - 0.1f * dist * dirRht;
        Vector3 destLineRight = destLine + 0.1f * dist * dirRht;

        Gizmos.DrawLine(org, destLine);

        Gizmos.DrawLine(dest, destLineLeft);
        Gizmos.DrawLine(dest, destLineRight);
        Gizmos.DrawLine(destLineLeft, destLineRight);
    }

    protected virtual void FixedUpdate() {
        float dt = Time.fixedDeltaTime;

        UpdateSpeedUpMat(dt);

        // Iterates backwards so that RemoveAt does not skip the next entry.
        for(int carIdx = carsBeingBoosted.Count - 1; carIdx >= 0; --carIdx) {
            CarTimeBoosted tmp = carsBeingBoosted[carIdx];
            ApplyBoostForceToCar(tmp.car, tmp.player);
            tmp.timeLeftToBoost -= dt;
            if(tmp.timeLeftToBoost <= 0.0f) {
                carsBeingBoosted.RemoveAt(carIdx);
            }
            else {
                carsBeingBoosted[carIdx] = tmp;
            }
        }
    }

    protected virtual void OnTriggerStay(Collider other) {
        RaceCar car = other.GetComponentInParent<RaceCar>();
        var player = car != null ? car.GetComponent<LogicPlayer>() : null;
        if (player != null && other.gameObject.layer != powerUpsLayer) {
            int idx = GetCarTimeBoostedIndex(car);
            if (idx < 0) {
                // A new car gets the full time, and a car already listed has its time refilled.
                // The force therefore lasts while the car stays inside and for timeToApplyForce
                // after it leaves.
                carsBeingBoosted.Add(new CarTimeBoosted(car, player, timeToApplyForce));
            }
            else {
                var tmp = carsBeingBoosted[idx];
                tmp.timeLeftToBoost = timeToApplyForce;
                carsBeingBoosted[idx] = tmp;
            }
        }
    }

    protected void UpdateSpeedUpMat(float dt) {
        if (speedUpMat == null) {
            return;
        }

        timer += dt;

        int numSprites = spriteSheetNumCols * spriteSheetNumRows;

        // Example at 0.05 seconds per cell: timer 0.12 gives ceil(2.4) = 3. When the index reaches
        // the cell count, the timer moves back one full cycle (16 * 0.05 = 0.8 for 4 by 4) and the
        // modulo wraps the index.
        int newIndex = Mathf.CeilToInt(timer / timeToChangeTexture);
        if (newIndex >= numSprites) {
            timer -= numSprites * timeToChangeTexture;
        }
        newIndex = newIndex % numSprites;

        if (newIndex != spriteIndex) {
            // With the 4 by 4 defaults, index 5 maps to column 1 and row 1, giving offset (0.25,
            // 0.5). y is flipped because texture coordinates start at the bottom while rows are
            // counted from the top.
            int sx = newIndex % spriteSheetNumRows;
            int sy = newIndex / spriteSheetNumCols;

            float x = sx * matSizeX;
            float y = 1.0f - (sy + 1) * matSizeY;
            speedUpMat.SetTextureOffset(mainTexHash, new Vector2(x, y));
            spriteIndex = newIndex;
        }
    }

    protected virtual void ApplyBoostForceToCar(RaceCar car, LogicPlayer logicPlayer) {
        Vector3 carForce = transform.TransformDirection(localForceToApply);
        Vector3 carForceDir = carForce.normalized;
        float carSpeedKmh = Utils.MsToKmh(Vector3.Dot(car.Velocity, carForceDir));
        // The force applies only when the speed measured along the force direction lies strictly
        // between minSpeedKmh and maxSpeedKmh + extraSpeedKmhToFadeForce.
        if (minSpeedKmh < carSpeedKmh && carSpeedKmh < (maxSpeedKmh + extraSpeedKmhToFadeForce)) {
            //Fade out force if required
            if (carSpeedKmh > maxSpeedKmh) {
                // Example with the defaults: 675 km/h gives t = 1 - 75 / 150 = 0.5, and the force
                // is scaled by the chosen interpolation evaluated at 0.5.
                float t = 1.0f - (carSpeedKmh - maxSpeedKmh) / extraSpeedKmhToFadeForce;
                carForce *= BasicInterpolation.Interpolate(fadeInterpType, t);
            }

            logicPlayer.ApplySpeedUpBoostForce(carForce);
        }
    }

    protected bool IsCarBeingBoosted(RaceCar car) {
        bool exists = false;
        for(int i=0; i<carsBeingBoosted.Count && !exists; ++i) {
            if (carsBeingBoosted[i].car == car) {
                exists = true;
            }
        }

        return exists;
    }

    protected int GetCarTimeBoostedIndex(RaceCar car) {
        int idx = -1;
        for (int i = 0; i < carsBeingBoosted.Count && idx < 0; ++i) {
            if (carsBeingBoosted[i].car == car) {
                idx = i;
            }
        }
        return idx;
    }
}
