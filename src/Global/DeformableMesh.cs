using System.Collections.Generic;
using UnityEngine;
using Vehicle;

[RequireComponent(typeof(SkinnedMeshRenderer))]
[ExecuteInEditMode]
public class DeformableMesh : MaterialDeformableMesh
{
    public struct ColTimePair {
        public Collider col;
        public float time;
        public ColTimePair(Collider col) { this.col = col; this.time = 0.0f; }
    }

    public const float MinTimeToRemoveTestCollider = 0.05f; // min time since last update to remove it in case we are still colliding with it
    public const int NumTickDivisions = 2; // we iterate over bones at 2x the ticking rate for overlapping emulation

    // more complex deformation parameters
    public Bounds meshBounds;
    public int numDivsX = 3;
    public int numDivsY = 1;
    public int numDivsZ = 5;
    public float maxCompression = 0.75f; // if the spring is compressed down to this amount, sweeps back
    public float maxExtension = 1.25f; // same but for extension
    public float confortableCompression = 0.85f; // when the spring goes below this, pulls from it
    public float confortableExtension = 1.10f; // same but for extension
    public float maxDistUp = 0.5f; // max distance the car can go up due to upDistFactor
    public float upDistFactor = 2.0f; // if a particle is 0.1m away from its ideal spring distance, the particle will go up 0.2m
    public Vector3 maxDistFromIdealPos = new Vector3(0.5f, 0.0f, 0.5f); // in m, so the max manhattan distance from its initial position
    private SkinnedMeshRenderer skinnedMesh;
    private Transform[] bones;
    private DeformableMeshBone[] defBones;
    // we save inital positions because we don't reset all bones at the same tick, and this will work the same way
    private Vector3[] iniBonePositions;
    // collisions
    private List<ColTimePair> testColliders = new List<ColTimePair>(); // bounding box colliders to test intersections with
    private RaceCar car; // to see if the trigger collided with the car
    private int carLayer;
    private int carCrashColLayer;
    private bool inDeformation;
    private bool anyCollisionLastTick;

    // accesors
    public Transform[] Bones { get { return bones; } }
    public DeformableMeshBone[] DefBones { get { return defBones; } }
    public Vector3[] IniBonePositions { get { return iniBonePositions; } }
    public List<ColTimePair> TestColliders { get { return testColliders; } }
    public bool IsInDeformationCollision { get { return inDeformation && anyCollisionLastTick; } }

    // inherited methods
    public override void Init() {
        base.Init();
        skinnedMesh = GetComponent<SkinnedMeshRenderer>();
        car = GetComponentInParent<RaceCar>();
        carLayer = LayerMask.NameToLayer("Cars");
        carCrashColLayer = LayerMask.NameToLayer("CarCrashCol");
        GatherBones();
    }
    protected override void DoFixedUpdate(float dt) {
        if (!inDeformation) { return; }

        // chech collision bones
        anyCollisionLastTick = false;
        for (int i = 0; i < defBones.Length; i++) {
            if (defBones[i].collisionTestBone) {
                anyCollisionLastTick = defBones[i].TestCollisions(dt) || anyCollisionLastTick;
            }
        }

        // add to crash progress
        if (anyCollisionLastTick) {
            targetCrashProgress = Mathf.Min(targetCrashProgress + maxCrashProgressPerSec * dt, 1.0f);
        }

        // move bones (2x simulations per tick that add up to the real tick dt)
        float halfDt = dt / NumTickDivisions;
        for (int j = 0; j < NumTickDivisions; j++) {
            for (int i = 0; i < defBones.Length; i++) {
                defBones[i].DoUpdate(halfDt);
            }
        }

        // update colliders timeout
        for (int i = testColliders.Count - 1; i >= 0; i--) {
            ColTimePair pair = testColliders[i];
            pair.time += dt;
            if (pair.time < MinTimeToRemoveTestCollider) {
                testColliders[i] = pair;
            } else {
                testColliders.RemoveAt(i);
            }
        }
    }

    // mesh deformation custom methods
    public void NotifyColliderInsideTrigger(Collider other) {
        if (car == null) { car = GetComponentInParent<RaceCar>(); }

        // test ourself and car collider, don't push the car around
        int otherLayer = other.gameObject.layer;
        if (!inDeformation || (other.GetComponentInParent<RaceCar>() == car && (otherLayer == carLayer || otherLayer == carCrashColLayer))) { return; }

        // check if this collider is newly in or we are just adding duplicates
        bool alreadyInTests = false;
        for (int i = 0; !alreadyInTests && i < testColliders.Count; i++) {
            var pair = testColliders[i];
            if (pair.col == other) {
                pair.time = 0.0f; // reset the timeout
                testColliders[i] = pair;
                alreadyInTests = true;
            }
        }
        if (!alreadyInTests) { // newly in collider we want to test
            testColliders.Add(new ColTimePair(other));
        }
    }
    private void GatherBones() { // from smallest x to biggest one, then next z and then next y
        // add them in the correct order
        if (skinnedMesh == null) { skinnedMesh = GetComponent<SkinnedMeshRenderer>(); }
        bones = skinnedMesh.bones;
        int numBones = numDivsX * numDivsY * numDivsZ + 1;
        List<Transform> boneList = new List<Transform>(numBones - 1);
        for (int i = 0; i < numBones - 1; i++) { // exclude root
            boneList.Add(skinnedMesh.bones[i + 1]);
        }
        // sorting, first sort by x
        if (numDivsX > 1) {
            boneList.Sort(CompareAxisX);
        }
        // second sort by y
        if (numDivsY > 1) {
            int boneStride = numDivsY * numDivsZ;
            for (int x = 0; x < numDivsX; x++) {
                int boneIndex = x * boneStride;
                List<Transform> slice = boneList.GetRange(boneIndex, boneStride);
                slice.Sort(CompareAxisY);
                for (int i = 0; i < boneStride; i++) {
                    boneList[boneIndex + i] = slice[i];
                }
            }
        }
        // third sort by z
        if (numDivsZ > 1) {
            int sliceCount = numDivsX * numDivsY;
            for (int y = 0; y < sliceCount; y++) {
                int sliceIndex = y * numDivsZ;
                List<Transform> slice = boneList.GetRange(sliceIndex, numDivsZ);
                slice.Sort(CompareAxisZ);
                for (int i = 0; i < numDivsZ; i++) {
                    boneList[sliceIndex + i] = slice[i];
                }
            }
        }
        bones = boneList.ToArray();

        // and get their component if needed
        defBones = new DeformableMeshBone[bones.Length];
        for (int i = 0; i < bones.Length; i++) {
            defBones[i] = bones[i].GetComponent<DeformableMeshBone>();
        }
    }
    public void SetBones(Transform[] bones) {
        this.bones = bones;
        defBones = new DeformableMeshBone[bones.Length];
        for (int i = 0; i < bones.Length; i++) {
            defBones[i] = bones[i].GetComponent<DeformableMeshBone>();
        }
    }
    public void StartDeformingMesh(bool initializeBones) {
        // need bones at least
        if (bones == null || bones.Length == 0) { GatherBones(); }

        if (!inDeformation) {
            // save inital positions
            iniBonePositions = new Vector3[defBones.Length];
            for (int i = 0; i < defBones.Length; i++) {
                iniBonePositions[i] = defBones[i].transform.localPosition;
                defBones[i].SetInitialPos();
                if (initializeBones) {
                    defBones[i].Init(true);
                }
            }
            inDeformation = true;
        }
    }
    public void StopDeformation() {
        inDeformation = false;
        anyCollisionLastTick = false;
        testColliders.Clear();
    }
    public override void ResetMesh() {
        base.ResetMesh();
        if (bones == null || iniBonePositions == null) { return; }
        for (int i = 0; i < defBones.Length; i++) {
            defBones[i].transform.localPosition = iniBonePositions[i];
        }
        StopDeformation();
    }

    // comparison utils
    private int CompareAxisX(Transform a, Transform b) {
        if (a.localPosition.x < b.localPosition.x) { return -1; }
        else if (a.localPosition.x > b.localPosition.x) { return 1; } 
        else { return 0; }
    }
    private int CompareAxisY(Transform a, Transform b) {
        if (a.localPosition.y < b.localPosition.y) { return -1; }
        else if (a.localPosition.y > b.localPosition.y) { return 1; }
        else { return 0; }
    }
    private int CompareAxisZ(Transform a, Transform b) {
        if (a.localPosition.z < b.localPosition.z) { return -1; }
        else if (a.localPosition.z > b.localPosition.z) { return 1; }
        else { return 0; }
    }

    // bone to XYZ conversion methods
    public int GetBoneIndex(int x, int y, int z) {
        return x * numDivsY * numDivsZ + y * numDivsZ + z;
    }
    public void GetBoneXYZ(int index, out int x, out int y, out int z) {
        int numDivsYZ = numDivsY * numDivsZ;
        x = index / numDivsYZ;
        int rangedIndex = index % numDivsYZ;
        y = rangedIndex / numDivsZ;
        z = rangedIndex % numDivsZ;
    }
    // static
    public static int GetBoneIndex(int x, int y, int z, int numDivsX, int numDivsY, int numDivsZ) {
        return x * numDivsY * numDivsZ + y * numDivsZ + z;
    }
    public static void GetBoneXYZ(int index, int numDivsX, int numDivsY, int numDivsZ, out int x, out int y, out int z) {
        int numDivsYZ = numDivsY * numDivsZ;
        x = index / numDivsYZ;
        int rangedIndex = index % numDivsYZ;
        y = rangedIndex / numDivsZ;
        z = rangedIndex % numDivsZ;
    }
}
