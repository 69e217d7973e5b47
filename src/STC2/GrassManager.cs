/*
 * Scatters instanced grass meshes over a box-shaped area and draws them every frame with distance
 * and view-angle fading. The area is split into a grid of cells. Each cell is either probed at 4x4
 * points by downward raycasts or rebuilt from a saved file when that file matches the grid. The
 * result per cell is one whole-cell blade, quadrant blades or single-subdivision blades, plus a
 * 16-bit coverage mask. Start must run Init, PopulateGrassBlades and FillJobStructures in that
 * order. Each Update schedules jobs that grade cells, sort them into opaque and fading lists and
 * bucket blade matrices by mesh type; LateUpdate completes them, draws, and frees the per-frame
 * containers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Shared;
using Shared.Audio;
using Shared.Maths;
using Shared.MultiThread;

using Unity.Collections;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using System;

namespace STC2
{
    public class GrassManager : MonoBehaviour
    {
        /// <summary>
        /// The tag below is compared against the nearest collider under each probe point, and only
        /// a match lets that subdivision grow grass.
        /// </summary>
        [HeaderAttribute("Grass Distribution")]
        public string grassGroundTag = "GrassGround";
        /// <summary>
        /// Size of the grid box centred on this object's position. Cells cover its X and Z extent,
        /// while its Y extent sets where probe rays start (the top) and how far they travel (the
        /// full height).
        /// </summary>
        public Vector3 boundsSize = new Vector3(6000, 250, 8000);
        /// <summary>
        /// Cell footprint in world units: x is the width along X and y the depth along Z.
        /// CreateCells rounds the counts up, so 6000 by 20 gives exactly 300 columns, while 6010 by
        /// 20 would give 301 with the last column overhanging the box.
        /// </summary>
        public Vector2 cellSizeSq = new Vector2(20, 20);

        [HeaderAttribute("Save/Load Info")]
        public string cellInfoFileName = "cells.bin";

        [HeaderAttribute("Visibility")]
        public float distToAlwaysRender = 50.0f;
        /// <summary>
        /// In single view, cells beyond this distance fade linearly in squared distance down to
        /// zero at maxVisibilityDist. The two multiplayer fields replace both values in split
        /// screen, and Update also writes the pair used to the transparent material.
        /// </summary>
        public float distToStartFadeOff = 500.0f;
        public float maxVisibilityDist = 600.0f;
        public float distToStartFadeOffMultiplayer = 300.0f;
        public float maxVisibilityDistMultiplayer = 400.0f;
        /// <summary>
        /// Degrees added to the cone half-angle that Update derives from the camera's field of view
        /// and aspect. This lets cells whose centre lies slightly outside the cone still pass the
        /// angle test.
        /// </summary>
        public float cameraVisibilityExtraAngle = 2.0f;
        /// <summary>
        /// In the single-view job, cells whose flood-fill depth exceeds this are capped at 0.98
        /// alpha. In the split-screen job they are skipped unless a camera is within the
        /// always-render distance. The gizmo colour ramp also scales by it.
        /// </summary>
        public sbyte maxCellDepth = 6;

        [HeaderAttribute("Handling Effect")]
        public Vector3 inGrassDragFactor = new Vector3(25.0f, 10.0f, 100.0f);

        [HeaderAttribute("Rendering Stuff")]
        public Material opaqueMat;
        public Material alphaSpritesMat;
        public GrassBladeTypeInfo[] grassBladeTypes100x100;
        public GrassBladeTypeInfo[] grassBladeTypes50x50;
        public GrassBladeTypeInfo[] grassBladeTypes25x25;
        public GrassBladeTypeInfo grassBladeSprites100x100;
        public GrassBladeTypeInfo grassBladeSprites50x50;
        public GrassBladeTypeInfo grassBladeSprites25x25;

        public GameObject grassOccluddersRoot;
        public float heightOffset = 0.0f;

        public bool renderInSceneCam = false;
        public static bool RenderCellDepths = false;
        public static float CellDepthsRenderAlpha = 0.5f;

        /// <summary>
        /// Entry count per block size in grassBladeTypesPerBlockType, sprite slot included, filled
        /// by Init and indexed by GrassBlockSize.
        /// </summary>
        int[] numGrassTypesPerBlock = new int[(int)GrassBlockSize.Count];

        /// <summary>
        /// Recomputed from the current transform on every call, unlike the center field captured
        /// once by Init.
        /// </summary>
        public Vector3 MinPos { get { return transform.position - 0.5f * boundsSize; } }
        public Vector3 MaxPos { get { return transform.position + 0.5f * boundsSize; } }

        /// <summary>
        /// Corners of the box on the ground plane, with world X in x and world Z in y.
        /// </summary>
        public Vector2 MinPos2D
        {
            get
            {
                Vector2 minPos;
                minPos.x = transform.position.x - 0.5f * boundsSize.x;
                minPos.y = transform.position.z - 0.5f * boundsSize.z;
                return minPos;
            }
        }

        public Vector2 MaxPos2D
        {
            get
            {
                Vector2 maxPos;
                maxPos.x = transform.position.x + 0.5f * boundsSize.x;
                maxPos.y = transform.position.z + 0.5f * boundsSize.z;
                return maxPos;
            }
        }

        /// <summary>
        /// Assigned in LateUpdate from the race manager's first local car while still null; the
        /// position of this car feeds the opaque material's push centre.
        /// </summary>
        Vehicle.RaceCar playerCar = null;
        public Vehicle.RaceCar PlayerCar
        {
            get { return playerCar; }
            set { playerCar = value; }
        }

        /// <summary>
        /// Placeholder until Init looks up the layer named Grass; LayerMask.NameToLayer returns -1
        /// when no such layer exists.
        /// </summary>
        int grassLayer = 18;

        int numDivsX = 1;
        int numDivsY = 1;

        /// <summary>
        /// Row-major grid with index iy * numDivsX + ix, where ix steps along X and iy along Z.
        /// </summary>
        Cell[] cells;

        int totalGrassBladeTypes = 0;

        /// <summary>
        /// Indexed first by GrassBlockSize, then by type. Init stores the sprite info in slot 0 and
        /// the inspector meshes after it.
        /// </summary>
        GrassBladeTypeInfo[][] grassBladeTypesPerBlockType;

        /// <summary>
        /// One mask per cell in native memory for IsInGrass. Bit y * 4 + x marks subdivision (x, y)
        /// as grass, 0 means no grass and 0xFFFF full coverage.
        /// </summary>
        NativeArray<ushort> compressedGrassInfo;
        /// <summary>
        /// Native copy of every cell's flood-fill depth, read by both visibility jobs.
        /// </summary>
        NativeArray<sbyte> cellDepths;

        /// <summary>
        /// Both cameras are chosen again at the start of every Update.
        /// </summary>
        Camera renderingCam;
        Camera player2Cam;

        Material opaqueMatCopy;
        Material alphaMatCopy;

        /// <summary>
        /// Set in Init from the local player count; split-screen culling also needs a second active
        /// camera.
        /// </summary>
        bool isLocalMultiplayer;

        /// <summary>
        /// World position captured by Init. IsInGrass measures points from it, so moving the object
        /// later does not shift that query.
        /// </summary>
        Vector3 center;

        /// <summary>
        /// Shader property ids, resolved once by Init and used for SetFloat and SetVector calls
        /// each frame.
        /// </summary>
        int distStartFadeId = 0;
        int distEndFadeId = 0;
        int pushCenterId = 0;

        #region Multithreading Structs/Jobs
        /// <summary>
        /// Per-cell alpha for one camera, run in parallel with one cell per Execute. Cells at or
        /// beyond maxDist get 0. Cells inside the always-include radius get 1 whatever the view
        /// direction. Other cells get 0 unless their centre lies within maxAngleDegs of camDir, and
        /// otherwise receive the squared-distance fade.
        /// </summary>
        [BurstCompile]
        public struct CellVisibilityJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<Vector3> centers;
            [ReadOnly]
            public NativeArray<sbyte> cellDepths;

            [ReadOnly]
            public Vector3 camPos;
            [ReadOnly]
            public Vector3 camDir;

            [ReadOnly]
            public float alwaysIncludeDistSq;

            [ReadOnly]
            public float startFadeDistSq;

            [ReadOnly]
            public float maxDistSq;

            [ReadOnly]
            public float maxAngleDegs;

            [ReadOnly]
            public sbyte maxDepth;

            public NativeArray<float> alphaVisibility;

            public void Execute(int i)
            {
                float alpha = 0.0f;
                Vector3 diff = centers[i] - camPos;
                float sqMag = diff.sqrMagnitude;

                if (sqMag < maxDistSq)
                {
                    sbyte depth = cellDepths[i];

                    // always include close bunches
                    bool alwaysInclude = sqMag <= alwaysIncludeDistSq;
                    if (alwaysInclude)
                    {
                        alpha = 1.0f;
                    }
                    else if (Vector3.Angle(camDir, diff) < maxAngleDegs)
                    {
                        // With start 500 and max 600, the squared limits are 250000 and 360000. A
                        // cell at 550 (302500) gets 1 - 52500 / 110000 ≈ 0.52. Anything nearer
                        // than 500 gives a negative ratio and clamps to 1.
                        alpha = Mathf.Clamp01((1.0f - ((sqMag - startFadeDistSq) / (maxDistSq - startFadeDistSq))));
                        if (depth > maxDepth)
                        {
                            // 0.98 sits below the 0.99 threshold of VisibleCellsListJob, so a deep
                            // cell that would otherwise be fully opaque goes to the fading list
                            // instead.
                            alpha = Mathf.Min(0.98f, alpha);
                        }
                    }
                }

                alphaVisibility[i] = alpha;
            }
        }

        /// <summary>
        /// Two-camera variant. A cell within the always-include radius of either camera gets 1.
        /// Otherwise cells deeper than maxDepth get 0, and the rest take the larger of the two
        /// fades, each fade counting only when that camera is in range and faces the cell. Both
        /// cameras share the cone angle that Update computes from the first camera.
        /// </summary>
        [BurstCompile]
        public struct CellVisibilityMulitplayerJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<Vector3> centers;
            [ReadOnly]
            public NativeArray<sbyte> cellDepths;

            [ReadOnly]
            public Vector3 camPosP1;
            [ReadOnly]
            public Vector3 camDirP1;

            [ReadOnly]
            public Vector3 camPosP2;
            [ReadOnly]
            public Vector3 camDirP2;

            [ReadOnly]
            public float alwaysIncludeDistSq;

            [ReadOnly]
            public float startFadeDistSq;

            [ReadOnly]
            public float maxDistSq;

            [ReadOnly]
            public float maxAngleDegs;

            [ReadOnly]
            public sbyte maxDepth;

            public NativeArray<float> alphaVisibility;

            public void Execute(int i)
            {
                float alpha = 0.0f;
                sbyte depth = cellDepths[i];
                Vector3 center = centers[i];

                Vector3 diffP1 = center - camPosP1;
                Vector3 diffP2 = center - camPosP2;
                float sqMagP1 = diffP1.sqrMagnitude;
                float sqMagP2 = diffP2.sqrMagnitude;

                if (Mathf.Min(sqMagP1, sqMagP2) < alwaysIncludeDistSq)
                {
                    alpha = 1.0f;
                }
                else if (depth <= maxDepth)
                { 
                    if (sqMagP1 < maxDistSq && Vector3.Angle(camDirP1, diffP1) < maxAngleDegs)
                    {
                        alpha = Mathf.Clamp01((1.0f - ((sqMagP1 - startFadeDistSq) / (maxDistSq - startFadeDistSq))));
                    }
                    // The alpha < 1 test skips the second camera's angle check once the first
                    // camera already gives full opacity, since Max could not raise it further.
                    if (sqMagP2 < maxDistSq && alpha < 1.0f && Vector3.Angle(camDirP2, diffP2) < maxAngleDegs)
                    {
                        alpha = Mathf.Max(alpha, Mathf.Clamp01((1.0f - ((sqMagP2 - startFadeDistSq) / (maxDistSq - startFadeDistSq)))));
                    }
                }

                alphaVisibility[i] = alpha;
            }
        }

        /// <summary>
        /// Splits the alphas into two lists in ascending cell order. Values above 0.99 go to the
        /// opaque list, values above 0.01 go to the fading list with their alpha at the same
        /// position, and the rest are dropped. It is a single job because both lists are appended
        /// to.
        /// </summary>
        [BurstCompile]
        public struct VisibleCellsListJob : IJob
        {
            [ReadOnly]
            public NativeArray<float> cellVisibilityAlpha;

            public NativeList<int> fullyVisibleCells;
            public NativeList<int> partiallyVisibleCells;
            public NativeList<float> partiallyVisibleCellsAlpha;

            public void Execute()
            {
                for (int i = 0; i < cellVisibilityAlpha.Length; ++i)
                {
                    var alpha = cellVisibilityAlpha[i];
                    if (alpha > 0.99f)
                    {
                        fullyVisibleCells.Add(i);
                    }
                    else if (alpha > 0.01f)
                    {
                        partiallyVisibleCells.Add(i);
                        partiallyVisibleCellsAlpha.Add(alpha);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the matrix of every blade in each fully visible cell to the bucket of its mesh
        /// type. Bucket t spans [t * maxBladesPerType, (t + 1) * maxBladesPerType), and
        /// numBladesPerType[t] is its fill count, which Update zeroes each frame. Once a bucket
        /// holds maxBladesPerType matrices, further blades of that type are left out for the frame.
        /// </summary>
        [BurstCompile]
        public struct FillFullyVisibleMeshList : IJob
        {
            [ReadOnly]
            public NativeList<int> fullyVisibleCells;
            [ReadOnly]
            public NativeArray<int> cellBladesIndexes;
            [ReadOnly]
            public NativeList<int> bladeMeshesPerCell;
            [ReadOnly]
            public NativeList<Matrix4x4> bladeTransPerCell;
            [ReadOnly]
            public int maxBladesPerType;
            [ReadOnly]
            public NativeArray<int> numBladeTypesPerBlockSize;

            public NativeArray<Matrix4x4> renderTransforms;
            public NativeArray<int> numBladesPerType;

            public void Execute()
            {
                for (int cellIndex = 0; cellIndex < fullyVisibleCells.Length; ++cellIndex)
                {
                    int trueCellIndex = fullyVisibleCells[cellIndex];
                    // cellBladesIndexes has one more entry than there are cells, so a cell's
                    // blades are the half-open range from its entry to the next. This holds for
                    // the last cell too.
                    int firstIndexInCell = cellBladesIndexes[trueCellIndex];
                    int lastIndexInCell = cellBladesIndexes[trueCellIndex + 1];
                    for (int bladeArrayIndex = firstIndexInCell; bladeArrayIndex < lastIndexInCell; ++bladeArrayIndex)
                    {
                        int bladeIndex = bladeMeshesPerCell[bladeArrayIndex];
                        GrassTypeIndex grassIndex = new GrassTypeIndex(bladeIndex);

                        int typeInArray = GetArrayIndex(bladeIndex);

                        Matrix4x4 trans = bladeTransPerCell[bladeArrayIndex];
                        int curNumBladesPerType = numBladesPerType[typeInArray];
                        if (curNumBladesPerType < maxBladesPerType)
                        {
                            int startIndexInArrayType = maxBladesPerType * typeInArray;
                            int indexInArrayType = startIndexInArrayType + curNumBladesPerType;

                            renderTransforms[indexInArrayType] = trans;
                            numBladesPerType[typeInArray] = curNumBladesPerType + 1;
                        }
                    }
                }
            }

            /// <summary>
            /// Turns a packed index (block size * 256 + type) into a running type number: the type
            /// within its size plus the type counts of all earlier sizes. With counts {4, 3, 3},
            /// value 258 is size 1 type 2 and maps to 2 + 4 = 6.
            /// </summary>
            private int GetArrayIndex(int grassBladeIndex)
            {
                int blockSizeIndex = grassBladeIndex / GrassTypeIndex.GrassBlockSizeMultiplicationFactor;
                int typeInArray = grassBladeIndex % GrassTypeIndex.GrassBlockSizeMultiplicationFactor;
                for (int i = 0; i < blockSizeIndex; ++i)
                {
                    typeInArray += numBladeTypesPerBlockSize[i];
                }
                return typeInArray;
            }
        }

        /// <summary>
        /// Fills buckets for the fading list and also stores each blade's cell alpha at the
        /// matching slot of renderAlphas. bladeAlphaPerCell is read at the position within
        /// partiallyVisibleCells, not at the cell index, because VisibleCellsListJob appends both
        /// lists in step.
        /// </summary>
        public struct FillPartiallyVisibleMeshList : IJob
        {
            [ReadOnly]
            public NativeList<int> partiallyVisibleCells;
            [ReadOnly]
            public NativeArray<int> cellBladesIndexes;
            [ReadOnly]
            public NativeList<int> bladeMeshesPerCell;
            [ReadOnly]
            public NativeList<Matrix4x4> bladeTransPerCell;
            [ReadOnly]
            public NativeList<float> bladeAlphaPerCell;
            [ReadOnly]
            public int maxBladesPerType;
            [ReadOnly]
            public NativeArray<int> numBladeTypesPerBlockSize;

            public NativeArray<Matrix4x4> renderTransforms;
            public NativeArray<float> renderAlphas;
            public NativeArray<int> numBladesPerType;

            public void Execute()
            {
                for (int cellIndex = 0; cellIndex < partiallyVisibleCells.Length; ++cellIndex)
                {
                    int trueCellIndex = partiallyVisibleCells[cellIndex];
                    float bladeAlpha = bladeAlphaPerCell[cellIndex];
                    int firstIndexInCell = cellBladesIndexes[trueCellIndex];
                    int lastIndexInCell = cellBladesIndexes[trueCellIndex + 1];
                    for (int bladeArrayIndex = firstIndexInCell; bladeArrayIndex < lastIndexInCell; ++bladeArrayIndex)
                    {
                        int bladeIndex = bladeMeshesPerCell[bladeArrayIndex];
                        GrassTypeIndex grassIndex = new GrassTypeIndex(bladeIndex);

                        int typeInArray = GetArrayIndex(bladeIndex);

                        Matrix4x4 trans = bladeTransPerCell[bladeArrayIndex];
                        int curNumBladesPerType = numBladesPerType[typeInArray];
                        if (curNumBladesPerType < maxBladesPerType)
                        {
                            int startIndexInArrayType = maxBladesPerType * typeInArray;
                            int indexInArrayType = startIndexInArrayType + curNumBladesPerType;

                            renderTransforms[indexInArrayType] = trans;
                            renderAlphas[indexInArrayType] = bladeAlpha;
                            numBladesPerType[typeInArray] = curNumBladesPerType + 1;
                        }
                    }
                }
            }

            private int GetArrayIndex(int grassBladeIndex)
            {
                int blockSizeIndex = grassBladeIndex / GrassTypeIndex.GrassBlockSizeMultiplicationFactor;
                int typeInArray = 0;
                for (int i = 0; i < blockSizeIndex; ++i)
                {
                    typeInArray += numBladeTypesPerBlockSize[i];
                }
                return typeInArray;
            }
        }
        #endregion

        /// <summary>
        /// Per-frame alpha per cell. This field and the three lists below are TempJob allocations
        /// made in Update and disposed in LateUpdate, so they exist only between those two calls.
        /// </summary>
        NativeArray<float> cellVisibility;
        /// <summary>
        /// Centre of each cell's box, written once by FillJobStructures and read by both visibility
        /// jobs.
        /// </summary>
        NativeArray<Vector3> cellCenters;
        /// <summary>
        /// Offset table into the two flat blade lists below: entry k is where cell k's blades
        /// start, and the final entry is the total. Cells holding 1, 0 and 3 blades give {0, 1, 1,
        /// 4}.
        /// </summary>
        NativeArray<int> cellBladesIndexes;

        /// <summary>
        /// Packed GrassTypeIndex value and world matrix of every blade, cell after cell, in the
        /// same order in both lists. They are built once in FillJobStructures and only read
        /// afterwards.
        /// </summary>
        NativeList<int> bladeMeshesPerCell;
        NativeList<Matrix4x4> bladeTransPerCell;

        NativeList<int> fullyVisibleCells;
        NativeList<int> partiallyVisibleCells;
        NativeList<float> partiallyVisibleCellsAlpha;

        /// <summary>
        /// Native copy of numGrassTypesPerBlock so the fill jobs can flatten packed type indexes
        /// inside Burst code.
        /// </summary>
        NativeArray<int> numGrassBladeTypesPerBlockType;

        /// <summary>
        /// Managed staging arrays one bucket long. Each draw copies the filled part of a bucket
        /// here before passing it to the instanced draw call.
        /// </summary>
        Matrix4x4[] grassBladesRenderTransforms = new Matrix4x4[MaxBladesPerType];
        float[] grassBladesRenderAlphas = new float[MaxBladesPerType];
        /// <summary>
        /// Per-type buckets of MaxBladesPerType entries each, together with their fill counts. They
        /// are allocated in FillJobStructures and rewritten by the fill jobs every frame.
        /// </summary>
        NativeArray<Matrix4x4> fullyVisibleGrassBladeTrans;
        NativeArray<Matrix4x4> partiallyVisibleGrassBladeTrans;
        NativeArray<float> partiallyVisibleGrassBladeAlphas;
        NativeArray<int> numFullyVisibleGrassBladesPerType;
        NativeArray<int> numPartiallyVisibleGrassBladesPerType;

        MaterialPropertyBlock[] alphaPropertyBlocks;

        /// <summary>
        /// Kept in fields so LateUpdate and RenderGrassInRenderPass can complete the jobs before
        /// reading their outputs.
        /// </summary>
        JobHandle cellsVisibilityJobHandle;
        JobHandle visibleListsJobHandle;
        JobHandle fullyVisibleJobHandle;
        JobHandle partiallyVisibleJobHandle;

        public const int IncOffsetPrime = 1;

        /// <summary>
        /// Per-type, per-frame capacity shared by the opaque and fading buckets, and also the
        /// length of the staging arrays. Blades beyond it are not drawn that frame.
        /// </summary>
        public const int MaxBladesPerType = 512;
        /// <summary>
        /// Largest blade count a partial cell can produce. When each quadrant lacks exactly one
        /// subdivision, no quadrant blade fits and the 12 remaining subdivisions each get a small
        /// blade. It serves as the starting capacity of the leftover list.
        /// </summary>
        public const int MaxBladesPerCell = 12;
        /// <summary>
        /// Starting-capacity multiplier for the flat blade lists; they grow past it as blades are
        /// added.
        /// </summary>
        public const int AvgBladesPerCell = 2;

        private void OnEnable()
        {
            // Registration lets other code fetch this manager through ObjectTracker.GetObject, the
            // same way Update fetches the CameraManager.
            Shared.ObjectTracker.RegisterObject(this);
        }

        // Start is called before the first frame update
        void Start()
        {
            // Order matters. Init sets the type counts that blade creation draws from.
            // PopulateGrassBlades creates the cells whose count sizes cellCenters.
            // FillJobStructures writes into cellCenters and sizes the buckets from
            // totalGrassBladeTypes.
            Init();
            PopulateGrassBlades();
            cellCenters = new NativeArray<Vector3>(cells.Length, Allocator.Persistent);
            FillJobStructures();

            // Forces a collection once the allocation-heavy setup of per-cell lists and arrays is
            // done.
            GC.Collect();
        }

        private void OnDestroy()
        {
            Shared.ObjectTracker.UnregisterObject(this);

            // Persistent allocations from Start are disposed unconditionally. The per-frame
            // containers below are disposed only if they still exist, since LateUpdate normally
            // frees them first.
            compressedGrassInfo.Dispose();
            cellDepths.Dispose();
            cellCenters.Dispose();
            cellBladesIndexes.Dispose();
            bladeMeshesPerCell.Dispose();
            bladeTransPerCell.Dispose();
            fullyVisibleGrassBladeTrans.Dispose();
            partiallyVisibleGrassBladeTrans.Dispose();
            partiallyVisibleGrassBladeAlphas.Dispose();
            numFullyVisibleGrassBladesPerType.Dispose();
            numPartiallyVisibleGrassBladesPerType.Dispose();
            numGrassBladeTypesPerBlockType.Dispose();
            if (cellVisibility.IsCreated)
            {
                cellVisibility.Dispose();
            }
            if (fullyVisibleCells.IsCreated)
            {
                fullyVisibleCells.Dispose();
            }
            if (partiallyVisibleCells.IsCreated)
            {
                partiallyVisibleCells.Dispose();
            }
            if (partiallyVisibleCellsAlpha.IsCreated)
            {
                partiallyVisibleCellsAlpha.Dispose();
            }
        }

        // Update is called once per frame
        void Update()
        {
            // Picks the first active camera from the CameraManager, or Camera.main when there is
            // none. Split screen applies only with more than one local player and a non-null
            // second active camera.
            bool isSplitScreen = false;
            CameraManager camMgr = Shared.ObjectTracker.GetObject<CameraManager>();
            if (camMgr != null && camMgr.ActiveCameras.Count > 0)
            {
                renderingCam = camMgr.ActiveCameras[0];
            }
            else
            {
                renderingCam = Camera.main;
            }

            if (isLocalMultiplayer && camMgr.ActiveCameras.Count > 1)
            {
                player2Cam = camMgr.ActiveCameras[1];
                isSplitScreen = (player2Cam != null);
            }

            // reset these
            cellVisibility = new NativeArray<float>(cells.Length, Allocator.TempJob);
            fullyVisibleCells = new NativeList<int>(cells.Length, Allocator.TempJob);
            partiallyVisibleCells = new NativeList<int>(cells.Length, Allocator.TempJob);
            partiallyVisibleCellsAlpha = new NativeList<float>(cells.Length, Allocator.TempJob);

            // The fill jobs write at each bucket's current count, so both counters must restart at
            // zero before scheduling.
            for (int i = 0; i < totalGrassBladeTypes; ++i)
            {
                numFullyVisibleGrassBladesPerType[i] = 0;
                numPartiallyVisibleGrassBladesPerType[i] = 0;
            }

            // The cone half-angle below is half the vertical field of view scaled by aspect, plus
            // the margin. At 16:9 with a 60-degree field of view that is 0.5 * 1.778 * 60 ≈ 53.3,
            // plus 2 gives about 55.3 degrees.
            float aspect = (float)Screen.width / (float)Screen.height;
            CellVisibilityJob cellVisibilityJob = new CellVisibilityJob();
            CellVisibilityMulitplayerJob cellVisibilityJobMulti = new CellVisibilityMulitplayerJob();
            if (!isSplitScreen)
            {
                cellVisibilityJob = new CellVisibilityJob
                {
                    centers = cellCenters,
                    cellDepths = cellDepths,
                    camPos = renderingCam.transform.position,
                    camDir = renderingCam.transform.forward,
                    alwaysIncludeDistSq = distToAlwaysRender * distToAlwaysRender,
                    startFadeDistSq = distToStartFadeOff * distToStartFadeOff,
                    maxDistSq = maxVisibilityDist * maxVisibilityDist,
                    maxAngleDegs = 0.5f * aspect * renderingCam.fieldOfView + cameraVisibilityExtraAngle,
                    maxDepth = maxCellDepth,
                    alphaVisibility = cellVisibility,
                };

                // Writes the same fade distances the job uses into the transparent material's
                // _DistStartFade and _DistEndFade properties.
                alphaMatCopy.SetFloat(distStartFadeId, distToStartFadeOff);
                alphaMatCopy.SetFloat(distEndFadeId, maxVisibilityDist);
            }
            else
            {
                cellVisibilityJobMulti = new CellVisibilityMulitplayerJob
                {
                    centers = cellCenters,
                    cellDepths = cellDepths,
                    camPosP1 = renderingCam.transform.position,
                    camDirP1 = renderingCam.transform.forward,
                    camPosP2 = player2Cam.transform.position,
                    camDirP2 = player2Cam.transform.forward,
                    alwaysIncludeDistSq = distToAlwaysRender * distToAlwaysRender,
                    startFadeDistSq = distToStartFadeOffMultiplayer * distToStartFadeOffMultiplayer,
                    maxDistSq = maxVisibilityDistMultiplayer * maxVisibilityDistMultiplayer,
                    maxAngleDegs = 0.5f * aspect * renderingCam.fieldOfView + cameraVisibilityExtraAngle,
                    maxDepth = maxCellDepth,
                    alphaVisibility = cellVisibility,
                };

                alphaMatCopy.SetFloat(distStartFadeId, distToStartFadeOffMultiplayer);
                alphaMatCopy.SetFloat(distEndFadeId, maxVisibilityDistMultiplayer);
            }
            

            var visibilityListJob = new VisibleCellsListJob
            {
                cellVisibilityAlpha = cellVisibility,
                fullyVisibleCells = fullyVisibleCells,
                partiallyVisibleCells = partiallyVisibleCells,
                partiallyVisibleCellsAlpha = partiallyVisibleCellsAlpha,
            };

            var fullyVisibleJob = new FillFullyVisibleMeshList
            {
                fullyVisibleCells = fullyVisibleCells,
                cellBladesIndexes = cellBladesIndexes,
                bladeMeshesPerCell = bladeMeshesPerCell,
                bladeTransPerCell = bladeTransPerCell,
                maxBladesPerType = MaxBladesPerType,
                numBladeTypesPerBlockSize = numGrassBladeTypesPerBlockType,
                renderTransforms = fullyVisibleGrassBladeTrans,
                numBladesPerType = numFullyVisibleGrassBladesPerType,
            };

            var partiallyVisibleJob = new FillPartiallyVisibleMeshList
            {
                partiallyVisibleCells = partiallyVisibleCells,
                cellBladesIndexes = cellBladesIndexes,
                bladeMeshesPerCell = bladeMeshesPerCell,
                bladeTransPerCell = bladeTransPerCell,
                bladeAlphaPerCell = partiallyVisibleCellsAlpha,
                maxBladesPerType = MaxBladesPerType,
                numBladeTypesPerBlockSize = numGrassBladeTypesPerBlockType,
                renderTransforms = partiallyVisibleGrassBladeTrans,
                renderAlphas = partiallyVisibleGrassBladeAlphas,
                numBladesPerType = numPartiallyVisibleGrassBladesPerType,
            };

            if (!isSplitScreen)
            {
                // Cells are split into batches of 64 per worker.
                cellsVisibilityJobHandle = cellVisibilityJob.Schedule(cellCenters.Length, 64);
            }
            else
            {
                cellsVisibilityJobHandle = cellVisibilityJobMulti.Schedule(cellCenters.Length, 64);
            }
            
            // The list job waits on the visibility job, and both fill jobs wait on the lists. The
            // two fill jobs write to separate buckets and counters and only read shared inputs, so
            // they may run side by side.
            visibleListsJobHandle = visibilityListJob.Schedule(cellsVisibilityJobHandle);
            fullyVisibleJobHandle = fullyVisibleJob.Schedule(visibleListsJobHandle);
            partiallyVisibleJobHandle = partiallyVisibleJob.Schedule(visibleListsJobHandle);
        }

        /// <summary>
        /// Runs after Update has scheduled this frame's jobs. On the frame the car is first found,
        /// the push centre is not written yet; from then on, each frame feeds the car position to
        /// _PushCenter.
        /// </summary>
        private void LateUpdate()
        {
            if (playerCar == null)
            {
                RaceManager raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();
                if (raceMgr.LocalPlayersCars.Count > 0)
                {
                    playerCar = raceMgr.LocalPlayersCars[0];
                }
            }
            else
            {
                opaqueMatCopy.SetVector(pushCenterId, playerCar.transform.position);
            }

            // Completing the opaque fill job also completes the jobs it depends on, so
            // cellVisibility and fullyVisibleCells can be freed right after drawing. The fading
            // lists are still read by the other fill job and must wait for its completion.
            fullyVisibleJobHandle.Complete();
            RenderOpaqueGrassInUpdate();
            
            cellVisibility.Dispose();
            fullyVisibleCells.Dispose();

            partiallyVisibleJobHandle.Complete();
            RenderTransparentGrassInUpdate();

            partiallyVisibleCells.Dispose();
            partiallyVisibleCellsAlpha.Dispose();
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireCube(transform.position, boundsSize);

            // Drawn only in play mode, when cells exist. Depth 0 or -1 draws yellow and depth
            // maxCellDepth or more draws red, with each box spanning the cell's full height.
            if (Application.isPlaying && RenderCellDepths)
            {
                // draw depths
                for(int i = 0; i < cells.Length; ++i)
                {
                    Cell currCell = cells[i];
                    float t = Mathf.Clamp01((float)currCell.Depth / maxCellDepth);
                    Color col = Color.Lerp(Color.yellow, Color.red, t);
                    col.a = CellDepthsRenderAlpha;
                    Gizmos.color = col;
                    Gizmos.DrawCube(0.5f * (currCell.MaxPos + currCell.MinPos), (currCell.MaxPos - currCell.MinPos));
                }
            }
        }

        /// <summary>
        /// Prepares what blade creation and drawing need: shader property ids, the render layer,
        /// the split-screen flag, the captured centre, per-size type tables with their counts and
        /// total, and private material copies.
        /// </summary>
        public void Init()
        {
            distStartFadeId = Shader.PropertyToID("_DistStartFade");
            distEndFadeId = Shader.PropertyToID("_DistEndFade");
            pushCenterId = Shader.PropertyToID("_PushCenter");

            grassLayer = LayerMask.NameToLayer("Grass");

            isLocalMultiplayer = GameSetupInfo.Instance.NumLocalPlayers > 1;

            center = transform.position;

            // Each row is one longer than its inspector array because slot 0 holds that size's
            // sprite info.
            grassBladeTypesPerBlockType = new GrassBladeTypeInfo[(int)GrassBlockSize.Count][];
            grassBladeTypesPerBlockType[(int)GrassBlockSize.Size100x100] = new GrassBladeTypeInfo[grassBladeTypes100x100.Length + 1];
            grassBladeTypesPerBlockType[(int)GrassBlockSize.Size100x100][0] = grassBladeSprites100x100;
            for (int i = 0; i < grassBladeTypes100x100.Length; ++i)
            {
                grassBladeTypesPerBlockType[(int)GrassBlockSize.Size100x100][i + 1] = grassBladeTypes100x100[i];
            }

            grassBladeTypesPerBlockType[(int)GrassBlockSize.Size50x50] = new GrassBladeTypeInfo[grassBladeTypes50x50.Length + 1];
            grassBladeTypesPerBlockType[(int)GrassBlockSize.Size50x50][0] = grassBladeSprites50x50;
            for (int i = 0; i < grassBladeTypes50x50.Length; ++i)
            {
                grassBladeTypesPerBlockType[(int)GrassBlockSize.Size50x50][i + 1] = grassBladeTypes50x50[i];
            }

            grassBladeTypesPerBlockType[(int)GrassBlockSize.Size25x25] = new GrassBladeTypeInfo[grassBladeTypes25x25.Length + 1];
            grassBladeTypesPerBlockType[(int)GrassBlockSize.Size25x25][0] = grassBladeSprites25x25;
            for (int i = 0; i < grassBladeTypes25x25.Length; ++i)
            {
                grassBladeTypesPerBlockType[(int)GrassBlockSize.Size25x25][i + 1] = grassBladeTypes25x25[i];
            }

            numGrassTypesPerBlock[(int)GrassBlockSize.Size100x100] = grassBladeTypesPerBlockType[(int)GrassBlockSize.Size100x100].Length;
            numGrassTypesPerBlock[(int)GrassBlockSize.Size50x50] = grassBladeTypesPerBlockType[(int)GrassBlockSize.Size50x50].Length;
            numGrassTypesPerBlock[(int)GrassBlockSize.Size25x25] = grassBladeTypesPerBlockType[(int)GrassBlockSize.Size25x25].Length;

            // With 3, 2 and 2 meshes assigned, the rows hold 4, 3 and 3 entries, so
            // numGrassTypesPerBlock is {4, 3, 3} and the total is 10.
            totalGrassBladeTypes = 0;
            for (int i = 0; i < (int)GrassBlockSize.Count; ++i)
            {
                totalGrassBladeTypes += numGrassTypesPerBlock[i];
            }

            // new Material copies the asset, so the SetFloat and SetVector calls in Update and
            // LateUpdate change only these copies.
            opaqueMatCopy = new Material(opaqueMat);
            alphaMatCopy = new Material(alphaSpritesMat);
        }

        /// <summary>
        /// Uses a saved cells file whenever one matches the current grid.
        /// </summary>
        public void PopulateGrassBlades()
        {
            PopulateGrassBlades(false);
        }

        /// <summary>
        /// Rebuilds the grid and every cell's blades. Unless generation is forced, it loads the
        /// saved file and accepts it only if bounds and cell size match within 0.1% and the
        /// division counts match exactly. Otherwise every cell is probed by raycasts and depths
        /// come from a new flood fill.
        /// </summary>
        public void PopulateGrassBlades(bool forceGeneration)
        {
            // Seeded from the clock, so mesh choice and rotation differ between runs even when the
            // layout comes from the file.
            MultithreadRandom random = new MultithreadRandom((int)DateTime.Now.Ticks);
            // Must come before the file check, which compares against the numDivsX and numDivsY
            // set here.
            CreateCells();

            CellsInfo cellsInfo = new CellsInfo();
            bool foundValidCellsInfo = false;
            if (!forceGeneration)
            {
                foundValidCellsInfo = LoadCellsInfo(ref cellsInfo);
                if (foundValidCellsInfo)
                {
                    // Ratios are compared instead of differences. A stored zero therefore yields
                    // infinity or NaN, the comparison fails and generation runs instead.
                    foundValidCellsInfo = 
                        Mathf.Abs(boundsSize.x / cellsInfo.boundsSize.x - 1.0f) < 0.001f &&
                        Mathf.Abs(boundsSize.y / cellsInfo.boundsSize.y - 1.0f) < 0.001f &&
                        Mathf.Abs(boundsSize.z / cellsInfo.boundsSize.z - 1.0f) < 0.001f &&
                        Mathf.Abs(cellSizeSq.x / cellsInfo.cellSizeSq.x - 1.0f) < 0.001f &&
                        Mathf.Abs(cellSizeSq.y / cellsInfo.cellSizeSq.y - 1.0f) < 0.001f &&
                        numDivsX == cellsInfo.numDivsX &&
                        numDivsY == cellsInfo.numDivsY;
                }
            }

            int totalBlades = 0;
            if (!foundValidCellsInfo)
            {
                int firstCellIndex = 0;
                for (int i = 0; i < cells.Length; ++i)
                {
                    Cell currCell = cells[firstCellIndex];
                    totalBlades += currCell.CreateBladesInCell(random);
                    firstCellIndex = (firstCellIndex + 1) % cells.Length;
                }

                // pass to native arrays for efficient Cell vis checks
                compressedGrassInfo = new NativeArray<ushort>(cells.Length, Allocator.Persistent);
                for (int i = 0; i < cells.Length; ++i)
                {
                    compressedGrassInfo[i] = cells[i].CompressedGrassInfo;
                }

                // Depths depend on the masks just produced by blade creation, so the flood fill
                // must run after the loop above.
                AnalyzeCellsDepth();
                cellDepths = new NativeArray<sbyte>(cells.Length, Allocator.Persistent);
                for (int i = 0; i < cells.Length; ++i)
                {
                    cellDepths[i] = cells[i].Depth;
                }
            }
            else
            {
                // The file's arrays have numDivsX * numDivsY entries, which the check above tied
                // to cells.Length.
                compressedGrassInfo = new NativeArray<ushort>(cellsInfo.compressedCellsInfo, Allocator.Persistent);
                cellDepths = new NativeArray<sbyte>(cellsInfo.cellDepths, Allocator.Persistent);

                for(int i = 0; i < cells.Length; ++i)
                {
                    Cell currCell = cells[i];
                    ushort compressedInfo = cellsInfo.compressedCellsInfo[i];
                    // Every blade in a loaded cell uses that cell's single stored height, decoded
                    // from one byte, instead of individual raycast hits.
                    float y = cellsInfo.GetCellY(i);
                    totalBlades += currCell.CreateBladesInCell(random, compressedInfo, y);

                    // still need depth for fast generation
                    currCell.Depth = cellsInfo.cellDepths[i];
                }
            }

            Logger.LogFormat("Total blades created = {0} in {1} cells", totalBlades, cells.Length);

            // Colliders under this root take part in the probe raycasts, where a nearest hit
            // without the grass tag blocks grass. In play mode the root is deactivated once
            // population is done.
            if (Application.isPlaying && grassOccluddersRoot != null)
            {
                grassOccluddersRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Counts are rounded up, so the last row and column may reach past the bounds box. Every
        /// slot is filled, so GetCell returns null only for out-of-range indexes.
        /// </summary>
        private void CreateCells()
        {
            numDivsX = Mathf.CeilToInt(boundsSize.x / cellSizeSq.x);
            numDivsY = Mathf.CeilToInt(boundsSize.z / cellSizeSq.y);

            cells = new Cell[numDivsY * numDivsX];

            for (int iy = 0; iy < numDivsY; ++iy)
            {
                for (int ix = 0; ix < numDivsX; ++ix)
                {
                    int index = iy * numDivsX + ix;
                    cells[index] = new Cell(this, new Vector2Int(ix, iy));
                }
            }
        }

        /// <summary>
        /// Returning null outside the grid lets the flood fill probe edge neighbours without bounds
        /// checks of its own.
        /// </summary>
        public Cell GetCell(int ix, int iy)
        {
            Cell ret = null;

            if (ix >= 0 && ix < numDivsX && iy >= 0 && iy < numDivsY)
            {
                ret = cells[iy * numDivsX + ix];
            }

            return ret;
        }

        /// <summary>
        /// Reverses the fill jobs' flattening by walking the block sizes and their counts. With
        /// counts {4, 3, 3}, index 6 passes size 0 (limit 4), falls within size 1 (limit 7) and
        /// returns entry 2 of that row. An index at or above the total returns null.
        /// </summary>
        private GrassBladeTypeInfo GetMeshInfoForIndex(int composedIndex)                        
        {
            GrassBladeTypeInfo ret = null;
            int idx = 0;
            for (int i = 0; i < (int)GrassBlockSize.Count && ret == null; ++i)
            {
                int max_idx = idx + numGrassTypesPerBlock[i];
                if (composedIndex < max_idx)
                {
                    int index_in_type = composedIndex - idx;
                    ret = grassBladeTypesPerBlockType[i][index_in_type];
                }

                idx = max_idx;
            }
            return ret;
        }

        /// <summary>
        /// The lower bound of 1 keeps the sprite info that Init stores in slot 0 out of the pick.
        /// </summary>
        public void PickRandomBladeMesh(MultithreadRandom random, GrassBlockSize size, out GrassTypeIndex meshIndex)
        {
            int numTypes = numGrassTypesPerBlock[(int)size];
            int type = random.Range(1, numTypes);

            meshIndex = new GrassTypeIndex(size, type);
        }

        /// <summary>
        /// Multi-source breadth-first fill that gives each cell its distance in 4-neighbour steps
        /// to the nearest cell whose mask is not 0xFFFF. Empty and partial cells seed the queue at
        /// depth 0, while fully covered cells start at -1 and take parent depth + 1 when first
        /// reached. A fully covered cell three steps from any other cell ends at 3. If no seed
        /// exists, every cell stays at -1.
        /// </summary>
        void AnalyzeCellsDepth()
        {
            // run a small floodfill
            List<Cell> openCells = new List<Cell>(cells.Length);
            Dictionary<Cell, sbyte> closedCells = new Dictionary<Cell, sbyte>(cells.Length);

            // start with all cells that are not fully covered
            for (int i = 0; i < cells.Length; ++i)
            {
                Cell curr = cells[i];
                if (curr.CompressedGrassInfo != ushort.MaxValue)
                {
                    curr.Depth = 0;
                    openCells.Add(curr);
                }
                else
                {
                    curr.Depth = -1;
                }
            }

            while (openCells.Count > 0)
            {
                // Taking from the front keeps the queue first-in first-out, so the first depth a
                // cell receives is its smallest.
                Cell curr = openCells[0];
                openCells.RemoveAt(0);
                closedCells.Add(curr, curr.Depth);

                Vector2Int pos = curr.Pos;
                sbyte newDepth = (sbyte)(curr.Depth + 1);

                SetDepthToValidNeighbouringCell(pos.x - 1, pos.y, ref openCells, closedCells, newDepth);
                SetDepthToValidNeighbouringCell(pos.x + 1, pos.y, ref openCells, closedCells, newDepth);
                SetDepthToValidNeighbouringCell(pos.x, pos.y - 1, ref openCells, closedCells, newDepth);
                SetDepthToValidNeighbouringCell(pos.x, pos.y + 1, ref openCells, closedCells, newDepth);
            }
        }

        /// <summary>
        /// Skips cells off the grid, already queued or already processed, so each cell's depth is
        /// set only once.
        /// </summary>
        void SetDepthToValidNeighbouringCell(int ix, int iy, 
                                                ref List<Cell> openCells, 
                                                Dictionary<Cell, sbyte> closedCells, 
                                                sbyte newDepth)
        {
            Cell cell = GetCell(ix, iy);
            if (cell != null && openCells.IndexOf(cell) < 0 && !closedCells.ContainsKey(cell))
            {
                cell.Depth = newDepth;
                openCells.Add(cell);
            }
        }

        /// <summary>
        /// Reads the file from StreamingAssets and parses it into cellsInfo. Any exception is
        /// logged and reported as false, such as a missing file or a negative stored count that
        /// makes an array allocation throw.
        /// </summary>
        public bool LoadCellsInfo(ref CellsInfo cellsInfo)
        {
            bool valid = true;

            string filePath = System.IO.Path.Combine(Application.streamingAssetsPath, cellInfoFileName);
            try
            {
                byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

                valid = cellsInfo.Deserialize(fileBytes);
            }
            catch (System.Exception e)
            {
                valid = false;
                Debug.LogFormat("Error while loading cells info to file [{0}]: {1}", filePath, e.ToString());
            }

            return valid;
        }

        /// <summary>
        /// Flattens all cell blades into the two parallel native lists with an offset table and
        /// records cell centres. It also allocates the per-type buckets, counters and property
        /// blocks. Needs cellCenters allocated and totalGrassBladeTypes set beforehand.
        /// </summary>
        void FillJobStructures()
        {
            cellBladesIndexes = new NativeArray<int>(cells.Length + 1, Allocator.Persistent);
            bladeMeshesPerCell = new NativeList<int>(cells.Length * AvgBladesPerCell, Allocator.Persistent);
            bladeTransPerCell = new NativeList<Matrix4x4>(cells.Length * AvgBladesPerCell, Allocator.Persistent);

            int listIndex = 0;
            for (int i = 0; i < cells.Length; ++i)
            {
                listIndex = bladeMeshesPerCell.Length;
                cellBladesIndexes[i] = listIndex;

                var cell = cells[i];
                if (cell != null)
                {
                    cellCenters[i] = 0.5f * (cell.MinPos + cell.MaxPos);

                    List<GrassBladeConfig> localConfs = cell.Blades;

                    for (int j = 0; j < localConfs.Count; ++j)
                    {
                        bladeMeshesPerCell.Add(localConfs[j].meshIndex.Value);
                        bladeTransPerCell.Add(localConfs[j].transform);
                    }
                }
            }

            cellBladesIndexes[cells.Length] = bladeMeshesPerCell.Length;

            // Every flattened type gets its own region of MaxBladesPerType slots, so 10 types give
            // bucket arrays of 5120 entries.
            fullyVisibleGrassBladeTrans = new NativeArray<Matrix4x4>(MaxBladesPerType * totalGrassBladeTypes, Allocator.Persistent);
            partiallyVisibleGrassBladeTrans = new NativeArray<Matrix4x4>(MaxBladesPerType * totalGrassBladeTypes, Allocator.Persistent);
            partiallyVisibleGrassBladeAlphas = new NativeArray<float>(MaxBladesPerType * totalGrassBladeTypes, Allocator.Persistent);
            numFullyVisibleGrassBladesPerType = new NativeArray<int>(totalGrassBladeTypes, Allocator.Persistent);
            numPartiallyVisibleGrassBladesPerType = new NativeArray<int>(totalGrassBladeTypes, Allocator.Persistent);

            numGrassBladeTypesPerBlockType = new NativeArray<int>(numGrassTypesPerBlock, Allocator.Persistent);

            alphaPropertyBlocks = new MaterialPropertyBlock[totalGrassBladeTypes];
            for (int i = 0; i < totalGrassBladeTypes; ++i)
            {
                alphaPropertyBlocks[i] = new MaterialPropertyBlock();
            }
        }

        /// <summary>
        /// Issues one instanced draw per type with a non-empty opaque bucket, casting but not
        /// receiving shadows, on the grass layer. No camera is passed, so the draw appears in all
        /// cameras.
        /// </summary>
        private void RenderOpaqueGrassInUpdate()
        {
            if (grassBladesRenderTransforms == null)
            {
                return;
            }

            for (int i = 0; i < totalGrassBladeTypes; ++i)
            {
                int numBlades = numFullyVisibleGrassBladesPerType[i];
                if (numBlades > 0)
                {
                    int startIndex = i * MaxBladesPerType;
                    // Only the filled part of bucket i is copied, and the count passed to the draw
                    // limits the call to it.
                    NativeArray<Matrix4x4>.Copy(fullyVisibleGrassBladeTrans, startIndex, grassBladesRenderTransforms, 0, numBlades);

                    Graphics.DrawMeshInstanced(GetMeshInfoForIndex(i).mesh, 0, opaqueMatCopy, grassBladesRenderTransforms, numBlades, null, ShadowCastingMode.On, false, grassLayer);
                }
            }
        }

        /// <summary>
        /// Same loop over the fading buckets, using the alpha material with shadow casting off; the
        /// bucket alphas are also staged into grassBladesRenderAlphas.
        /// </summary>
        private void RenderTransparentGrassInUpdate()
        {
            if (grassBladesRenderTransforms == null)
            {
                return;
            }

            for (int i = 0; i < totalGrassBladeTypes; ++i)
            {
                int numBlades = numPartiallyVisibleGrassBladesPerType[i];
                if (numBlades > 0)
                {
                    int startIndex = i * MaxBladesPerType;
                    NativeArray<Matrix4x4>.Copy(partiallyVisibleGrassBladeTrans, startIndex, grassBladesRenderTransforms, 0, numBlades);
                    NativeArray<float>.Copy(partiallyVisibleGrassBladeAlphas, startIndex, grassBladesRenderAlphas, 0, numBlades);

                    Graphics.DrawMeshInstanced(GetMeshInfoForIndex(i).mesh, 0, alphaMatCopy, grassBladesRenderTransforms, numBlades, null, 
                                                ShadowCastingMode.Off, false, grassLayer);
                }
            }
        }

        /// <summary>
        /// Records the opaque buckets into a caller's command buffer with a chosen shader pass. It
        /// reads the fill counts and buckets without completing the opaque job itself. It completes
        /// the fading job before returning.
        /// </summary>
        public void RenderGrassInRenderPass(CommandBuffer cmdBuffer, int shaderPass)
        {
            if (grassBladesRenderTransforms == null)
            {
                return;
            }

            for (int i = 0; i < totalGrassBladeTypes; ++i)
            {
                int numBlades = numFullyVisibleGrassBladesPerType[i];
                if (numBlades > 0)
                {
                    int startIndex = i * MaxBladesPerType;
                    NativeArray<Matrix4x4>.Copy(fullyVisibleGrassBladeTrans, startIndex, grassBladesRenderTransforms, 0, numBlades);

                    Mesh mesh = GetMeshInfoForIndex(i).mesh;
                    cmdBuffer.DrawMeshInstanced(mesh, 0, opaqueMatCopy, shaderPass, grassBladesRenderTransforms, numBlades);
                }
            }

            partiallyVisibleJobHandle.Complete();
        }

        /// <summary>
        /// Maps a world point to a cell by its fraction across the bounds, then to one of the 16
        /// subdivisions. With centre x 0, width 6000 and 300 columns, x = 25 gives 0.5 + 25 / 6000
        /// ≈ 0.50417, or 151.25 cells, so ix is 151 and the quarter is 0.25 * 4 = 1. Points outside
        /// the grid return false. compressedGrassInfo must already be filled by
        /// PopulateGrassBlades.
        /// </summary>
        public bool IsInGrass(Vector3 pos)
        {
            float aggFactorX = 0.5f + (pos.x - center.x) / boundsSize.x;
            float aggFactorY = 0.5f + (pos.z - center.z) / boundsSize.z;

            int ix = Mathf.FloorToInt(numDivsX * aggFactorX);
            int iy = Mathf.FloorToInt(numDivsY * aggFactorY);

            if (ix < 0 || ix >= numDivsX || iy < 0 || iy >= numDivsY)
            {
                return false;
            }

            bool ret;

            int index = iy * numDivsX + ix;
            ushort compressedInfo = compressedGrassInfo[index];
            // Whole-cell masks answer the query without locating the subdivision.
            if (compressedInfo == 0x0)
            {
                ret = false;
            }
            else if (compressedInfo == 0xFFFF)
            {
                ret = true;
            }
            else
            {
                float idx = aggFactorX * numDivsX;
                float idy = aggFactorY * numDivsY;
                float partX = idx - ix;
                float partY = idy - iy;
                int qx = Mathf.FloorToInt(partX * 4.0f);
                int qy = Mathf.FloorToInt(partY * 4.0f);
                // The clamp stops float rounding at a cell's far edge from producing quarter 4.
                int insideX = Mathf.Clamp(qx, 0, 3);
                int insideY = Mathf.Clamp(qy, 0, 3);
                // Same bit order as the masks built in Cell: the row along Z times 4 plus the
                // column along X.
                int insideIndex = insideY * 4 + insideX;
                ushort mask = (ushort)(1 << insideIndex);
                ret = (compressedInfo & mask) != 0;
            }

            return ret;
        }

        /// <summary>
        /// Packs block size and type into one int as size * 256 + type, leaving room for 256 types
        /// per size. For example, 258 means Size50x50, type 2, and InvalidIndex holds -1.
        /// </summary>
        public struct GrassTypeIndex
        {
            public int Value { get; internal set; }

            public const int GrassBlockSizeMultiplicationFactor = 256;

            public int IndexInBlockSize { get { return Value % GrassBlockSizeMultiplicationFactor; } }
            public int GrassBlockSizeAsInt { get { return Value / GrassBlockSizeMultiplicationFactor; } }
            public GrassBlockSize GrassBlockSize { get { return (GrassBlockSize)GrassBlockSizeAsInt; } }

            public void Set(GrassBlockSize size, int index)
            {
                int asInt = (int)size;
                Value = GrassBlockSizeMultiplicationFactor * asInt + index;
            }

            public static readonly GrassTypeIndex InvalidIndex = new GrassTypeIndex(-1);

            public GrassTypeIndex(GrassBlockSize size, int index)
            {
                int asInt = (int)size;
                Value = GrassBlockSizeMultiplicationFactor * asInt + index;
            }

            public GrassTypeIndex(int val)
            {
                this.Value = val;
            }
        }

        /// <summary>
        /// Inspector-assignable holder for the mesh drawn for one blade type.
        /// </summary>
        [System.Serializable]
        public class GrassBladeTypeInfo
        {
            public Mesh mesh;
        }

        /// <summary>
        /// One grid square spanning the full bounds height. It owns its blade list, its 16-bit mask
        /// and its flood-fill depth. Blades come either from raycast probing or from a saved mask
        /// and height.
        /// </summary>
        public class Cell
        {
            GrassManager owner;

            Vector2Int pos;
            public Vector2Int Pos { get { return pos; } }

            List<GrassBladeConfig> blades = new List<GrassBladeConfig>();
            public List<GrassBladeConfig> Blades { get { return blades; } }

            Vector3 minPos;
            Vector3 maxPos;

            public Vector3 MinPos { get { return minPos; } }
            public Vector3 MaxPos { get { return maxPos; } }

            ushort compressedGrassInfo;
            public ushort CompressedGrassInfo { get { return compressedGrassInfo; } }

            sbyte depth = 0;
            public sbyte Depth
            {
                get { return depth; }
                internal set { depth = value; }
            }

            public Cell(GrassManager mgr, Vector2Int pos)
            {
                this.owner = mgr;
                this.pos = pos;
                
                // pos.x steps along X and pos.y along Z, while Y covers the whole bounds box so
                // probe rays run through its full height.
                minPos = new Vector3(mgr.MinPos.x + pos.x * mgr.cellSizeSq.x, mgr.MinPos.y, mgr.MinPos.z + pos.y * mgr.cellSizeSq.y);
                maxPos = new Vector3(mgr.MinPos.x + (pos.x + 1) * mgr.cellSizeSq.x, mgr.MaxPos.y, mgr.MinPos.z + (pos.y + 1) * mgr.cellSizeSq.y);
            }

            /// <summary>
            /// Probes 16 points, then picks blade sizes from largest to smallest. All 16 grass
            /// gives one Size100x100 blade, and none gives no blades. Otherwise each 2x2 quadrant
            /// that is all grass gets a Size50x50 blade, and each remaining grass subdivision gets
            /// a Size25x25 blade. Returns the blade count.
            /// </summary>
            public int CreateBladesInCell(MultithreadRandom random)
            {
                blades.Clear();

                bool allSubdivsSame = true;
                bool[] validSubdivs = new bool[16];
                Vector3[] subdivCenters = new Vector3[16];
                CalculateValidSubdivs(out validSubdivs, out subdivCenters, out allSubdivsSame);

                if (allSubdivsSame)
                {
                    // The mask is set to 0 or 0xFFFF here; in the mixed case it instead has one
                    // bit ORed in per grass subdivision.
                    compressedGrassInfo = 0x0;

                    if (validSubdivs[0])
                    {
                        // Rays are vertical, so the 16 hit points keep the probe X and Z. Their
                        // average therefore lands on the cell centre, at the mean ground height.
                        Vector3 avgCenter = new Vector3(0.0f, 0.0f, 0.0f);
                        for (int i = 0; i < subdivCenters.Length; ++i)
                        {
                            avgCenter += subdivCenters[i];
                        }
                        avgCenter *= (1.0f / 16.0f);

                        GrassBladeConfig bladeSprite = CreateGrassBlade(random, GrassBlockSize.Size100x100, avgCenter);
                        blades.Add(bladeSprite);

                        compressedGrassInfo = 0xFFFF;
                    }
                }
                else
                {
                    // In the 4x4 index grid, quadrants 0,1,4,5 and 2,3,6,7 cover the first two
                    // rows, and 8,9,12,13 and 10,11,14,15 the last two.
                    List<int> removedCells = new List<int>(16);
                    // 50x50 top left
                    if (validSubdivs[0] && validSubdivs[1] && validSubdivs[4] && validSubdivs[5])
                    {
                        Vector3 center50_TopLeft = 0.25f * (subdivCenters[0] + subdivCenters[1] + subdivCenters[4] + subdivCenters[5]);
                        var grass50_TopLeft = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_TopLeft);
                        blades.Add(grass50_TopLeft);
                    }
                    else
                    {
                        removedCells.Add(0);
                        removedCells.Add(1);
                        removedCells.Add(4);
                        removedCells.Add(5);
                    }

                    // 50x50 top right
                    if (validSubdivs[2] && validSubdivs[3] && validSubdivs[6] && validSubdivs[7])
                    {
                        Vector3 center50_TopRight = 0.25f * (subdivCenters[2] + subdivCenters[3] + subdivCenters[6] + subdivCenters[7]);
                        var grass50_TopRight = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_TopRight);
                        blades.Add(grass50_TopRight);
                    }
                    else
                    {
                        removedCells.Add(2);
                        removedCells.Add(3);
                        removedCells.Add(6);
                        removedCells.Add(7);
                    }

                    // 50x50 bottom left
                    if (validSubdivs[8] && validSubdivs[9] && validSubdivs[12] && validSubdivs[13])
                    {
                        Vector3 center50_BotLeft = 0.25f * (subdivCenters[8] + subdivCenters[9] + subdivCenters[12] + subdivCenters[13]);
                        var grass50_BotLeft = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_BotLeft);
                        blades.Add(grass50_BotLeft);
                    }
                    else
                    {
                        removedCells.Add(8);
                        removedCells.Add(9);
                        removedCells.Add(12);
                        removedCells.Add(13);
                    }

                    // 50x50 bottom right
                    if (validSubdivs[10] && validSubdivs[11] && validSubdivs[14] && validSubdivs[15])
                    {
                        Vector3 center50_BotRight = 0.25f * (subdivCenters[10] + subdivCenters[11] + subdivCenters[14] + subdivCenters[15]);
                        var grass50_BotRight = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_BotRight);
                        blades.Add(grass50_BotRight);
                    }
                    else
                    {
                        removedCells.Add(10);
                        removedCells.Add(11);
                        removedCells.Add(14);
                        removedCells.Add(15);
                    }

                    // 25x25s for the removed parts
                    for (int i = 0; i < removedCells.Count; ++i)
                    {
                        int subdivIndex = removedCells[i];
                        // Failed quadrants queue all four indices, so the grass test happens here.
                        if (validSubdivs[subdivIndex])
                        {
                            GrassBladeConfig grass25 = CreateGrassBlade(random, GrassBlockSize.Size25x25, subdivCenters[subdivIndex]);
                            blades.Add(grass25);
                        }
                    }

                    for (int i = 0; i < 16; ++i)
                    {
                        if (validSubdivs[i])
                        {
                            compressedGrassInfo |= (ushort)(1 << i);
                        }
                    }
                }

                return blades.Count;
            }

            /// <summary>
            /// Rebuilds a cell from a saved mask and height without raycasts, using the same size
            /// selection. Positions are the cell centre for a full mask and the 16 subdivision
            /// centres otherwise, all at height y. A zero mask creates no blades.
            /// </summary>
            public int CreateBladesInCell(MultithreadRandom random, ushort compressedInfo, float y)
            {
                blades.Clear();

                compressedGrassInfo = compressedInfo;
                if (compressedInfo == 0xFFFF)
                {
                    Vector3 avgCenter = 0.5f * (minPos + maxPos);
                    avgCenter.y = y;

                    GrassBladeConfig bladeSprite = CreateGrassBlade(random, GrassBlockSize.Size100x100, avgCenter);
                    blades.Add(bladeSprite);

                    compressedGrassInfo = 0xFFFF;
                }
                else if (compressedInfo != 0x0)
                {
                    bool[] validSubdivs = new bool[16];
                    Vector3[] subdivCenters = new Vector3[16];

                    for (int i = 0; i < 16; ++i)
                    {
                        ushort mask = (ushort)(1 << i);
                        validSubdivs[i] = (compressedInfo & mask) != 0;

                        int QuadX = i % 4;
                        int QuadY = i / 4;

                        // Subdivision centres sit at 1/8, 3/8, 5/8 and 7/8 across the cell; for a
                        // 20-unit cell that is 2.5, 7.5, 12.5 and 17.5 from its min corner.
                        float cx = QuadX * 0.25f + 0.125f;
                        float cy = QuadY * 0.25f + 0.125f;

                        float x = Mathf.Lerp(minPos.x, maxPos.x, cx);
                        float z = Mathf.Lerp(minPos.z, maxPos.z, cy);

                        subdivCenters[i] = new Vector3(x, y, z);
                    }

                    List<int> removedCells = new List<int>(MaxBladesPerCell);
                    if (validSubdivs[0] && validSubdivs[1] && validSubdivs[4] && validSubdivs[5])
                    {
                        Vector3 center50_TopLeft = 0.25f * (subdivCenters[0] + subdivCenters[1] + subdivCenters[4] + subdivCenters[5]);
                        var grass50_TopLeft = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_TopLeft);
                        blades.Add(grass50_TopLeft);
                    }
                    else
                    {
                        // Only grass subdivisions are queued here, so the loop below places a
                        // blade for every queued index without testing again.
                        if (validSubdivs[0]) removedCells.Add(0);
                        if (validSubdivs[1]) removedCells.Add(1);
                        if (validSubdivs[4]) removedCells.Add(4);
                        if (validSubdivs[5]) removedCells.Add(5);
                    }

                    // 50x50 top right
                    if (validSubdivs[2] && validSubdivs[3] && validSubdivs[6] && validSubdivs[7])
                    {
                        Vector3 center50_TopRight = 0.25f * (subdivCenters[2] + subdivCenters[3] + subdivCenters[6] + subdivCenters[7]);
                        var grass50_TopRight = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_TopRight);
                        blades.Add(grass50_TopRight);
                    }
                    else
                    {
                        if (validSubdivs[2]) removedCells.Add(2);
                        if (validSubdivs[3]) removedCells.Add(3);
                        if (validSubdivs[6]) removedCells.Add(6);
                        if (validSubdivs[7]) removedCells.Add(7);
                    }

                    // 50x50 bottom left
                    if (validSubdivs[8] && validSubdivs[9] && validSubdivs[12] && validSubdivs[13])
                    {
                        Vector3 center50_BotLeft = 0.25f * (subdivCenters[8] + subdivCenters[9] + subdivCenters[12] + subdivCenters[13]);
                        var grass50_BotLeft = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_BotLeft);
                        blades.Add(grass50_BotLeft);
                    }
                    else
                    {
                        if (validSubdivs[8]) removedCells.Add(8);
                        if (validSubdivs[9]) removedCells.Add(9);
                        if (validSubdivs[12]) removedCells.Add(12);
                        if (validSubdivs[13]) removedCells.Add(13);
                    }

                    // 50x50 bottom right
                    if (validSubdivs[10] && validSubdivs[11] && validSubdivs[14] && validSubdivs[15])
                    {
                        Vector3 center50_BotRight = 0.25f * (subdivCenters[10] + subdivCenters[11] + subdivCenters[14] + subdivCenters[15]);
                        var grass50_BotRight = CreateGrassBlade(random, GrassBlockSize.Size50x50, center50_BotRight);
                        blades.Add(grass50_BotRight);
                    }
                    else
                    {
                        if (validSubdivs[10]) removedCells.Add(10);
                        if (validSubdivs[11]) removedCells.Add(11);
                        if (validSubdivs[14]) removedCells.Add(14);
                        if (validSubdivs[15]) removedCells.Add(15);
                    }

                    // 25x25s for the removed parts
                    for (int i = 0; i < removedCells.Count; ++i)
                    {
                        int subdivIndex = removedCells[i];
                        GrassBladeConfig grass25 = CreateGrassBlade(random, GrassBlockSize.Size25x25, subdivCenters[subdivIndex]);
                        blades.Add(grass25);
                    }
                }

                return blades.Count;
            }

            /// <summary>
            /// Adds the owner's height offset, picks a random mesh type for the block size and a
            /// yaw that is a multiple of 90 degrees, and keeps unit scale.
            /// </summary>
            GrassBladeConfig CreateGrassBlade(MultithreadRandom random, GrassBlockSize blockSize, Vector3 bladePos)
            {
                GrassBladeConfig ret = new GrassBladeConfig();

                bladePos.y += owner.heightOffset;
                GrassTypeIndex bladeTypeIndex;
                Vector3 scale = Vector3.one;
                owner.PickRandomBladeMesh(random, blockSize, out bladeTypeIndex);
                int rotationY = random.Range(0, 4) * 90; // degs
                Quaternion rotation = Quaternion.Euler(0.0f, rotationY, 0.0f);
                ret.meshIndex = bladeTypeIndex;
                ret.transform = Matrix4x4.TRS(bladePos, rotation, scale);
                return ret;
            }

            /// <summary>
            /// Probes a 4x4 grid with index row * 4 + column, where the row runs along Z.
            /// allSubdivsSame compares each result with the previous one, so it stays true only
            /// when all 16 agree. Grass centres are replaced by their ground hit, and the others
            /// keep mid-height.
            /// </summary>
            void CalculateValidSubdivs(out bool[] validSubdivs, out Vector3[] subdivCenters, out bool allSubdivsSame)
            {
                allSubdivsSame = true;

                validSubdivs = new bool[16];
                subdivCenters = new Vector3[16];

                for (int y = 0; y < 4; ++y)
                {
                    float centerPercY = 0.125f + ((float)y / 4.0f);
                    float centerZ = Mathf.Lerp(minPos.z, maxPos.z, centerPercY);

                    for (int x = 0; x < 4; ++x)
                    {
                        float centerPercX = 0.125f + ((float)x / 4.0f);
                        float centerX = Mathf.Lerp(minPos.x, maxPos.x, centerPercX);
                        Vector3 center = new Vector3(centerX, 0.5f * (minPos.y + maxPos.y), centerZ);

                        int index = y * 4 + x;
                        validSubdivs[index] = IsSubdivValid(ref center);
                        subdivCenters[index] = center;

                        if (index > 0 && allSubdivsSame)
                        {
                            allSubdivsSame = validSubdivs[index] == validSubdivs[index - 1];
                        }
                    }
                }
            }

            /// <summary>
            /// Casts straight down from the top of the cell through its full height, against all
            /// layers and ignoring triggers, keeping up to 4 hits. The nearest kept hit must carry
            /// the grass tag, so any other collider above the ground blocks grass. On success,
            /// center moves to the hit point.
            /// </summary>
            bool IsSubdivValid(ref Vector3 center)
            {
                bool ret = false;

                const int MaxColliders = 4;
                RaycastHit[] raycastResults = new RaycastHit[MaxColliders];

                float maxDist = maxPos.y - minPos.y;
                Vector3 rayStart = new Vector3(center.x, maxPos.y, center.z);

                int hits = Physics.RaycastNonAlloc(new Ray(rayStart, new Vector3(0.0f, -1.0f, 0.0f)), raycastResults, maxDist, -1, QueryTriggerInteraction.Ignore);
                if (hits > 0)
                {
                    RaycastHit closestHit = raycastResults[0];
                    float minDist = closestHit.distance;

                    // The loop picks the smallest distance rather than relying on the order of the
                    // results array.
                    for (int i = 1; i < hits; ++i)
                    {
                        if (raycastResults[i].distance < minDist)
                        {
                            closestHit = raycastResults[i];
                            minDist = closestHit.distance;
                        }
                    }

                    ret = closestHit.collider.CompareTag(owner.grassGroundTag);
                    if (ret)
                    {
                        center = closestHit.point;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Saved form of a generated grid: dimensions, per-cell masks and depths, and one quantised
        /// height per cell relative to the grass height range. Serialize writes it and Deserialize
        /// reads it back for PopulateGrassBlades.
        /// </summary>
        public class CellsInfo
        {
            public Vector3 boundsSize = new Vector3(6000, 250, 8000);
            public Vector2 cellSizeSq = new Vector2(20, 20);

            public int numDivsX = 0;
            public int numDivsY = 0;

            public float minGrassY;
            public float maxGrassY;

            public ushort[] compressedCellsInfo;
            public byte[] cellYs;

            public sbyte[] cellDepths;

            public CellsInfo() { }

            public CellsInfo(GrassManager grassMgr)
            {
                FillFromGrassManager(grassMgr);
            }

            /// <summary>
            /// Reads the cells' current blades, masks and depths, so the grid must already be
            /// generated.
            /// </summary>
            public void FillFromGrassManager(GrassManager grassMgr)
            {
                boundsSize = grassMgr.boundsSize;
                cellSizeSq = grassMgr.cellSizeSq;
                numDivsX = grassMgr.numDivsX;
                numDivsY = grassMgr.numDivsY;

                compressedCellsInfo = new ushort[numDivsX * numDivsY];
                cellDepths = new sbyte[numDivsX * numDivsY];

                cellYs = new byte[numDivsX * numDivsY];

                // Starting with min above max lets the first blade set both. If no cell has blades
                // they stay inverted, and the denominator below falls back to 1.
                minGrassY = boundsSize.y;
                maxGrassY = -boundsSize.y;

                for (int i = 0; i < grassMgr.cells.Length; ++i)
                {
                    Cell currCell = grassMgr.cells[i];
                    compressedCellsInfo[i] = currCell.CompressedGrassInfo;
                    cellDepths[i] = currCell.Depth;

                    foreach (GrassBladeConfig blade in currCell.Blades)
                    {
                        Vector3 pos = MathUtils.MatrixTranslation(blade.transform);
                        minGrassY = Mathf.Min(minGrassY, pos.y);
                        maxGrassY = Mathf.Max(maxGrassY, pos.y);
                    }
                }

                float denom = (maxGrassY - minGrassY);
                denom = (denom > Mathf.Epsilon) ? denom : 1.0f;

                for (int i = 0; i < grassMgr.cells.Length; ++i)
                {
                    Cell currCell = grassMgr.cells[i];
                    float avgY;
                    if (currCell.Blades.Count == 0)
                    {
                        // Empty cells store the minimum, which encodes as 0.
                        avgY = minGrassY;
                    }
                    else if (currCell.Blades.Count == 1)
                    {
                        avgY = MathUtils.MatrixTranslation(currCell.Blades[0].transform).y;
                    }
                    else
                    {
                        avgY = 0.0f;

                        foreach (GrassBladeConfig blade in currCell.Blades)
                        {
                            Vector3 pos = MathUtils.MatrixTranslation(blade.transform);
                            avgY += pos.y;
                        }

                        avgY *= (1.0f / currCell.Blades.Count);
                    }
                    // With heights 10 to 60, a cell averaging 35 normalises to 0.5 and stores
                    // round(127.5) = 128. GetCellY then returns 10 + 50 * 128 / 255 ≈ 35.1, within
                    // half of one 50 / 255 ≈ 0.2 step.
                    float normalizedAvgY = Mathf.Clamp01((avgY - minGrassY) / denom);
                    cellYs[i] = (byte)Mathf.RoundToInt(normalizedAvgY * 255.0f);
                }
            }

            public float GetCellY(int cellIndex)
            {
                // Out-of-range indexes return 0 instead of throwing.
                if (cellIndex < 0 || cellIndex >= cellYs.Length)
                {
                    return 0.0f;
                }

                float normalized = (float)cellYs[cellIndex] / 255.0f;
                return Mathf.Lerp(minGrassY, maxGrassY, normalized);
            }

            /* binary layout:
             * boundsSize:      3 * 4   bytes
             * cellSizeSq:      2 * 4   bytes
             * numDivsX:            4   bytes
             * numDivsY:            4   bytes
             * minGrassY:           4   bytes
             * maxGrassY:           4   bytes
             * cellInfo:    numDivsX * numDivsY * 2 bytes
             * cellYs:      numDivsX * numDivsY * 1 byte
             * cellDepths:  numDivsX * numDivsY * 1 byte
             */

            public byte[] Serialize()
            {
                // arr data pack
                byte[] data = new byte[12 + 8 + 4 + 4 + 4 + 4 + compressedCellsInfo.Length * 2 + cellYs.Length + cellDepths.Length];
                // Fields are written in the order of the layout above, with each call writing at
                // curIndex and advancing it. A 300 by 400 grid takes 36 + 240000 + 120000 + 120000
                // = 480036 bytes.
                int curIndex = 0;

                Utils.PackToByteArray(data, boundsSize.x, ref curIndex);
                Utils.PackToByteArray(data, boundsSize.y, ref curIndex);
                Utils.PackToByteArray(data, boundsSize.z, ref curIndex);
                Utils.PackToByteArray(data, cellSizeSq.x, ref curIndex);
                Utils.PackToByteArray(data, cellSizeSq.y, ref curIndex);
                Utils.PackToByteArray(data, numDivsX, ref curIndex);
                Utils.PackToByteArray(data, numDivsY, ref curIndex);
                Utils.PackToByteArray(data, minGrassY, ref curIndex);
                Utils.PackToByteArray(data, maxGrassY, ref curIndex);

                for (int i = 0; i < compressedCellsInfo.Length; ++i)
                {
                    Utils.PackToByteArray(data, compressedCellsInfo[i], ref curIndex);
                }

                for (int i = 0; i < cellYs.Length; ++i)
                {
                    Utils.PackToByteArray(data, cellYs[i], ref curIndex);
                }

                for (int i = 0; i < cellDepths.Length; ++i)
                {
                    Utils.PackToByteArray(data, cellDepths[i], ref curIndex);
                }

                return data;
            }

            //// DO NOT CHANGE THIS FUNCTION UNLESS YOU HAVE VERY GOOD REASONS OR ARE MAKING A VERY CLEAR AND SYSTEMATIC MODIFICATION
            public bool Deserialize(byte[] data)
            {
                // parse all fields in the same order than Serialize()
                int totalHeaderSize = 12 + 8 + 4 + 4 + 4 + 4;
                // Data shorter than the 36-byte header cannot hold the fixed fields.
                if (data.Length < totalHeaderSize)
                {
                    return false;
                }

                int curIndex = 0;
                bool valid = true;

                // Each unpack call sits before && valid, so every field is still read after a
                // failure and curIndex stays aligned, while valid records that a failure happened.
                valid = Utils.UnpackFromArray(data, ref boundsSize.x, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref boundsSize.y, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref boundsSize.z, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref cellSizeSq.x, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref cellSizeSq.y, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref numDivsX, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref numDivsY, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref minGrassY, ref curIndex) && valid;
                valid = Utils.UnpackFromArray(data, ref maxGrassY, ref curIndex) && valid;

                // The cell count comes from the file itself; PopulateGrassBlades separately
                // requires it to match the current grid.
                int cellCount = numDivsX * numDivsY;
                // the remaining is total/remaining byte content

                // cell infos
                int remainingCount = data.Length - curIndex;
                // Each section is checked against the bytes left before reading. A short section
                // logs and fails, while bytes after the last section are ignored.
                if (remainingCount >= (cellCount * 2))
                {
                    compressedCellsInfo = new ushort[cellCount];

                    for (int i = 0; i < cellCount; ++i)
                    {
                        valid = Utils.UnpackFromArray(data, ref compressedCellsInfo[i], ref curIndex) && valid;
                    }
                }
                else
                {
                    Logger.LogFormat(LogChannels.GameLogic, "Wrong data size: {0} left for ({1}x{2} = {3} ushorts)",
                        remainingCount, numDivsX, numDivsY, numDivsX*numDivsY);
                    return false;
                }

                // cell ys
                remainingCount = data.Length - curIndex;
                if (remainingCount >= cellCount)
                {
                    cellYs = new byte[cellCount];

                    for (int i = 0; i < cellCount; ++i)
                    {
                        valid = Utils.UnpackFromArray(data, ref cellYs[i], ref curIndex) && valid;
                    }
                }
                else
                {
                    Logger.LogFormat(LogChannels.GameLogic, "Wrong data size: {0} left for ({1}x{2} = {3} bytes)",
                        remainingCount, numDivsX, numDivsY, numDivsX * numDivsY);
                    return false;
                }

                // cell depths
                remainingCount = data.Length - curIndex;
                if (remainingCount >= cellCount)
                {
                    cellDepths = new sbyte[cellCount];

                    for (int i = 0; i < cellCount; ++i)
                    {
                        valid = Utils.UnpackFromArray(data, ref cellDepths[i], ref curIndex) && valid;
                    }
                }
                else
                {
                    Logger.LogFormat(LogChannels.GameLogic, "Wrong data size: {0} left for ({1}x{2} = {3} sbytes)",
                        remainingCount, numDivsX, numDivsY, numDivsX * numDivsY);
                    return false;
                }

                return valid;
            }
        }

        /// <summary>
        /// One placed blade, holding its packed mesh type and world transform; FillJobStructures
        /// copies both into the native lists.
        /// </summary>
        public struct GrassBladeConfig
        {
            public GrassTypeIndex meshIndex;
            public Matrix4x4 transform;
        }

        /// <summary>
        /// The order fixes the packed index (size * 256), the row order of
        /// grassBladeTypesPerBlockType and the summing order when flattening; Count sizes the
        /// per-size arrays. Size100x100 covers a whole cell, Size50x50 a quadrant and Size25x25 one
        /// of the 16 subdivisions.
        /// </summary>
        public enum GrassBlockSize
        {
            Size100x100 = 0,
            Size50x50,
            Size25x25,
            Count,
        }
    }

}
