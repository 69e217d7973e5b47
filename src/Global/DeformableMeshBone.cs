using System.Collections.Generic;
using UnityEngine;

public class DeformableMeshBone : MonoBehaviour
{
    public enum ConnectionDir {
        Up, Down, Left, Right, Forward, Backward, Count
    }
    [System.Serializable]
    public class SpringInfo {
        public DeformableMeshBone bone = null;
        public float springK = 5.0f;
        public float damping = 10.0f;
        public float idealDist = 1.0f; // calculated when start
        public void Init(DeformableMeshBone bone, float springK, float damping) {
            this.bone = bone;
            this.springK = springK;
            this.damping = damping;
            idealDist = Vector3.Distance(bone.transform.position, this.bone.transform.position);
        }
    }


    // the save/load data
    public DeformableMesh mesh; // the deformable mesh needs to display it, dimensions
    public Vector3 iniPos = new Vector3(0.0f, 0.0f, 0.0f); // the ideal position that the bone will try to stay close to, and the initial local pos
    public bool isFixed = false;
    public bool canGoUp = false; // if true, will try to go up the more compressed it is, used often by the top bar
    public SpringInfo[] springs = new SpringInfo[(int)ConnectionDir.Count]; // for up, down, left, right, forward, backward connected bones
    public bool collisionTestBone = true; // should the collision detection of the mesh take this bone into account? Extra detail but lots of casts

    // calculated/set by the mesh
    private Vector3 targetLocalPos = new Vector3(0.0f, 0.0f, 0.0f); // the current target to try to follow this frame (eg, the collision position)
    private Vector3 targetWorldPosHack = new Vector3(0.0f, 0.0f, 0.0f);
    private Vector3 targetLocalPosHack = new Vector3(0.0f, 0.0f, 0.0f);


    private void Start() {
        Init();
    }

    private void OnDrawGizmosSelected() {
        Gizmos.color = isFixed ? Color.red : Color.white;
        Gizmos.DrawWireSphere(transform.position, 0.05f); // 5cm
        // gizmos for debugging
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.parent.TransformPoint(targetLocalPosHack), 0.04f);
        Gizmos.color = new Color(1.0f, 0.5f, 0.0f);
        Gizmos.DrawWireSphere(targetWorldPosHack, 0.06f);
        Gizmos.color = Color.white;

        // draw connections
        for (int i = 0; i < springs.Length; i++) {
            if (springs[i] != null) {
                if (springs[i].bone != null) {
                    Gizmos.DrawLine(transform.position, springs[i].bone.transform.position);
                }
            }
        }
    }

    public void DoUpdate(float dt) {
        Vector3 localPos = targetLocalPos;

        if (isFixed) {
            localPos = iniPos;
        } else {
            // update from springs
            for (int i = 0; i < (int)ConnectionDir.Count; i++) {
                UpdateSpring(springs[i], ref localPos);
            }
        }
        // up pos when needed
        UpdateUpPosition(ref localPos);
        // avoid cases where it fully enters
        KeepInBounds(ref localPos);
        targetLocalPos = localPos;
        transform.localPosition = localPos; // world pos and local pos are the same although local is relative to parent
    }


    public bool TestCollisions(float dt) { // returns if collided
        List<DeformableMesh.ColTimePair> testColliders = mesh.TestColliders;
        if (testColliders.Count == 0) { return false; }
        Vector3 worldPos = transform.position;
        bool collisions = false;
        for (int i = 0; i < springs.Length; i++) {
            if (springs[i] != null && springs[i].bone != null) { // a box collider for each direction except itself
                Vector3 neiWPos = springs[i].bone.transform.position;

                // build a box that occupies from us to this neighbour
                // note that size = (maxPos - minPos) * worldMeterScale
                Vector3 dirWVector = (worldPos - neiWPos);
                float realDist = dirWVector.magnitude;
                Vector3 dirW;
                if (realDist > Mathf.Epsilon) {
                    dirW = 1.0f / realDist * dirWVector;
                }
                else {
                    dirW = new Vector3(0.0f, 0.0f, 1.0f); // just use z+
                }
                // perform raycast/continuous collision test from behind and take a cast from it to us, discard all casts from outside (that are the same as discarding them if we receive them after)
                Ray ray = new Ray(neiWPos, dirW);
                for (int j = 0; j < testColliders.Count; j++) {
                    if (testColliders[j].col.Raycast(ray, out RaycastHit hitInfo, realDist)) {
                        worldPos = neiWPos + dirW * hitInfo.distance; // position of overlap
                        collisions = true;
                    }
                }
            }
        }

        if (collisions) {
            // move to the new position if our move is not intersected
            MoveToWorldPos(worldPos);
        }

        return collisions;
    }



    public void Init() { Init(false); }
    public void Init(bool force) { // force to replace mesh
        if (mesh != null && !force) { return; }

        mesh = GetComponentInParent<DeformableMesh>(); // path from the mesh to us
        // set ideal pos
        iniPos = transform.localPosition;
        targetLocalPos = iniPos;
        // set springs ideal distance
        for (int i = 0; i < springs.Length; i++) {
            if (springs[i] != null && springs[i].bone != null) {
                springs[i].idealDist = Vector3.Distance(iniPos, springs[i].bone.transform.localPosition);
            }
        }
    }

    public void SetInitialPos() {
        iniPos = transform.localPosition;
        targetLocalPos = iniPos;
        if (mesh == null) { Init(); } // initialize springs
    }

    public void MoveToWorldPos(Vector3 pos) {
        Vector3 localPos = transform.parent.InverseTransformPoint(pos);
        targetWorldPosHack = pos;
        targetLocalPosHack = localPos;
        MoveToLocalPos(localPos);
    }
    public void MoveToLocalPos(Vector3 localPos) {
        if (mesh == null) { Init(); }
        // pos is in local space
        // clamp to max region distances to avoid moving it into other bones zones
        Vector3 dist = localPos - iniPos;
        dist.x = Mathf.Clamp(dist.x, -mesh.maxDistFromIdealPos.x, mesh.maxDistFromIdealPos.x);
        dist.y = Mathf.Clamp(dist.y, -mesh.maxDistFromIdealPos.y, mesh.maxDistFromIdealPos.y);
        dist.z = Mathf.Clamp(dist.z, -mesh.maxDistFromIdealPos.z, mesh.maxDistFromIdealPos.z);
        localPos = iniPos + dist;
        targetLocalPos = localPos;
    }


    private void UpdateSpring(SpringInfo spring, ref Vector3 localPos) {
        if (spring == null || spring.bone == null) { return; }

        Vector3 otherLocalPos = spring.bone.transform.localPosition;
        Vector3 delta = localPos - otherLocalPos;
        float curDist = delta.magnitude;

        // move the other bone with ours to respect the distances
        // for now, just do it in idealDist multiples
        if (curDist < Mathf.Epsilon) { return; }
        float minDist = spring.idealDist * mesh.maxCompression;
        float maxDist = spring.idealDist * mesh.maxExtension;
        float minDistConfortable = spring.idealDist * mesh.confortableCompression;
        float maxDistConfortable = spring.idealDist * mesh.confortableExtension;
        if (curDist < minDist) {
            delta *= minDist / curDist;
        } else if (curDist > maxDist) {
            delta *= maxDist / curDist;
        } else if (curDist < minDistConfortable) {
            if (!spring.bone.isFixed) {
                float confortableFactor = minDistConfortable / curDist;
                delta.x *= confortableFactor;
                delta.z *= confortableFactor;
                Vector3 otherNewPos = localPos - delta; // negative vector because we don't apply the same (sign) input as us
                spring.bone.MoveToLocalPos(otherNewPos);
            }
        } else if (curDist > maxDistConfortable) {
            if (!spring.bone.isFixed) {
                float confortableFactor = maxDistConfortable / curDist;
                delta.x *= confortableFactor;
                delta.z *= confortableFactor;
                Vector3 otherNewPos = localPos - delta;
                spring.bone.MoveToLocalPos(otherNewPos);
            }
        }

        localPos = otherLocalPos + delta;
    }

    private void UpdateUpPosition(ref Vector3 pos) {
        if (!canGoUp) {
            pos.y = iniPos.y;
            return;
        }

        float upDistFactor = mesh.upDistFactor;
        float upDist = 0.0f;
        for (int i = 0; i < springs.Length; i++) {
            if (springs[i] != null && springs[i].bone != null) {
                Vector3 otherLocalPos = springs[i].bone.transform.localPosition;
                float curDist = (otherLocalPos - pos).magnitude;
                // push up depending on how compressed it is
                upDist = Mathf.Max(upDist, upDistFactor * Mathf.Max(0.0f, springs[i].idealDist - curDist)); // positive only, > 0
            }
        }

        upDist = Mathf.Min(upDist, mesh.maxDistUp);
        pos.y = iniPos.y + upDist;
    }


    private void KeepInBounds(ref Vector3 pos) {
        Bounds bounds = mesh.meshBounds;
        Vector3 maxPos = bounds.max;
        Vector3 minPos = bounds.min;
        pos.x = Mathf.Clamp(pos.x, minPos.x, maxPos.x);
        pos.y = Mathf.Clamp(pos.y, minPos.y, maxPos.y);
        pos.z = Mathf.Clamp(pos.z, minPos.z, maxPos.z);
    }
}
