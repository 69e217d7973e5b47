/*
 * Draws a ribbon mesh of fixed width along a Bezier spline, turned using the direction to the
 * active camera, with a V texture coordinate that scrolls over time. Vertex lists are rebuilt on a
 * worker thread through MultithreadTaskManager and uploaded to the Mesh on the main thread. Update
 * uploads only after the previous task has reported back and then starts the next one, so the main
 * thread never reads the lists while a task writes them, and each upload shows the result of the
 * previous task.
 */
using UnityEngine;
using System.Collections.Generic;
using Shared;
using Shared.Maths;
using Shared.MultiThread;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class SplineRenderer : MonoBehaviour
{
    /// <summary>
    /// Carries data read on the main thread to the worker task, because Unity's transform and
    /// camera APIs cannot be used from other threads.
    /// </summary>
    public struct SplineGenInfo
    {
        public Vector3 camPos;
        public Matrix4x4 worldToLocalMat;
    }


    public float width = 1f;
    public int minSteps = 10;
    public float stepDist = 0.25f;
    public float vSpeed = 0f;
    public float vDist = 1f;
    /// <summary>
    /// Two vertices are made per step, which is why the vertex limit is twice the step limit. The
    /// lists are preallocated to those sizes.
    /// </summary>
    public const int MaxSteps = 4096;
    public const int MaxVertices = MaxSteps * 2;

    float splineProp = 1f;

    BezierSplineVector3 spline;
    float iniV = 0f;

    Mesh mesh;
    MeshFilter meshFilter;
    MeshRenderer meshRenderer;

    List<Vector3> pos = new List<Vector3>(MaxVertices);
    List<Vector3> normals = new List<Vector3>(MaxVertices);
    List<Vector2> uvs = new List<Vector2>(MaxVertices);
    List<int> indices = new List<int>(3 * MaxVertices);

    /// <summary>
    /// Cleared when a task is started and set again when it finishes. This keeps a single task in
    /// flight at a time.
    /// </summary>
    bool lastMeshUpdateFinished = true;
    public BezierSplineVector3 Spline
    {
        get { return spline; }
        set { spline = value; }
    }

    public float SplineProp
    {
        get { return splineProp; }
        set { splineProp = value; }
    }

    public MeshFilter MeshFilter
    {
        get { return meshFilter; }
    }
    public MeshRenderer MeshRenderer
    {
        get { return meshRenderer; }
    }

    void Start()
    {
        if(MultithreadTaskManager.Instance == null)
            MultithreadTaskManager.Create();

        CreateMesh();
    }

    void Update()
    {
        if (spline != null)
        {
            float dt = Time.deltaTime;
            iniV += dt * vSpeed;
            // C# % keeps the sign, so a negative vSpeed keeps iniV between -1 and 0 rather than
            // between 0 and 1.
            iniV = iniV % 1f;

            if (lastMeshUpdateFinished)
            {
                UpdateSplineMesh();
                lastMeshUpdateFinished = false;

                SplineGenInfo info;
                FillSplineGenInfo(out info);
                MultithreadTaskManager.Instance.ExecuteTask(info, ExecuteMeshTask, MeshTaskFinished);
            }
        }
    }

    void OnDrawGizmos()
    {
        if (spline != null)
            BezierSplineRender.RenderWithGizmos(spline, new Color(0.2f, 1f, 0.4f), 10);
    }


    void CreateMesh()
    {
        this.meshFilter = GetComponent<MeshFilter>();
        this.meshRenderer = GetComponent<MeshRenderer>();

        mesh = new Mesh();
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.name = "Spline Mesh";
        // A random start spreads the V scroll across renderers, in the range 0 to vSpeed.
        iniV = UnityEngine.Random.Range(0f, vSpeed);

        ReGenerateSplineVerts();
        UpdateSplineMesh();
        mesh.RecalculateBounds();
        meshFilter.mesh = mesh;
    }

    void ReGenerateSplineVerts()
    {
        SplineGenInfo info;
        FillSplineGenInfo(out info);
        ReGenerateSplineVerts(info);
    }

    void ReGenerateSplineVerts(SplineGenInfo info)
    {
        pos.Clear(); normals.Clear(); uvs.Clear(); indices.Clear();

        if (spline != null && spline.Valid)
        {
            Vector3 iniPos = spline.Get(0f);
            // Step count comes from the straight distance between the spline's ends, scaled by
            // splineProp and clamped. With splineProp 1, a 10-unit span and stepDist 0.25, it
            // gives 40 steps, clamped to the range 10 to 4096.
            float dist = (spline.Get(1f) - iniPos).magnitude;
            int numSteps = Mathf.Clamp(Mathf.RoundToInt(splineProp*dist / stepDist), minSteps, MaxSteps);

            // calculate the normal from the camera and the trajectory
            Vector3 lastPos = iniPos;
            // The reference normal is computed only once, from the start tangent and the direction
            // to the camera. Every step then builds its own frame from it.
            Vector3 camFwd = (info.camPos - spline.Get(0f)).normalized;
            Vector3 normal = Vector3.Cross(spline.GetTangent(0f), camFwd); 
            normal.Normalize();

            float aux = iniV;

            for (int i = 0; i < numSteps; i++)
            {
                // t runs evenly from 0 to splineProp * MaxT, so a splineProp of 0.5 draws only the
                // first half of the curve.
                float t = (i*1f /(numSteps -1)) * (splineProp * spline.MaxT);
                Vector3 splinePos = spline.Get(t);
                Vector3 forward = spline.GetTangent(t);
                forward.Normalize();

                // Crossing the tangent with the reference normal, and then with the tangent again,
                // gives a width direction perpendicular to the path. The two edge vertices are
                // placed half the width to each side along it.
                Vector3 stepNormal = Vector3.Cross(forward, normal);
                stepNormal.Normalize();

                Vector3 col = Vector3.Cross(stepNormal, forward);
                col.Normalize();
                
                Vector3 p1 = splinePos + 0.5f * width * col;
                Vector3 p2 = splinePos - 0.5f * width * col;

                pos.Add(info.worldToLocalMat.MultiplyPoint(p1));
                pos.Add(info.worldToLocalMat.MultiplyPoint(p2));

                stepNormal = info.worldToLocalMat.MultiplyVector(stepNormal);
                stepNormal.Normalize();
                normals.Add(stepNormal);
                normals.Add(stepNormal);

                Vector3 distVec = splinePos - lastPos;
                float distF = distVec.magnitude;
                // V grows by the distance covered divided by vDist. A 0.25-unit step with vDist 1
                // adds 0.25, so the texture keeps the same scale whatever the step count.
                float v = distF / vDist;
                aux += v;
                uvs.Add(new Vector2(0f, aux));
                uvs.Add(new Vector2(1f, aux));
                lastPos = splinePos;
            }

            for (int i = 0; i < numSteps - 1; i++)
            {
                /*
                 *  2i ------  2i + 2
                 *  |  2i + 1  | 2i + 3
                 */
                indices.Add(2 * i);
                // Each pair of consecutive steps forms two triangles, for 6 indices per quad and
                // numSteps - 1 quads in all.
                indices.Add(2 * i + 2);
                indices.Add(2 * i + 1);

                indices.Add(2 * i + 2);
                indices.Add(2 * i + 3);
                indices.Add(2 * i + 1);
            }
        }
    }

    void UpdateSplineMesh()
    {
        // Clearing first lets the new vertex count differ from the old one without the old
        // triangles pointing past the new vertex list.
        mesh.Clear(true);

        mesh.SetVertices(pos);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(indices, 0);
    }
    void FillSplineGenInfo(out SplineGenInfo info)
    {
        // Uses the first active camera of the CameraManager found through ObjectTracker.
        Vector3 camPos = ObjectTracker.GetObject<CameraManager>().ActiveCameras[0].transform.position;
        info.worldToLocalMat = transform.worldToLocalMatrix;
        info.camPos = camPos;
    }

    void ExecuteMeshTask(object argument)
    {
        SplineGenInfo info = (SplineGenInfo) argument;
        ReGenerateSplineVerts(info);
    }

    void MeshTaskFinished(object obj, System.Exception e)
    {
        // The flag is reset whether or not the task reported an exception, so the next Update
        // starts a new task either way.
        lastMeshUpdateFinished = true;
    }
}
