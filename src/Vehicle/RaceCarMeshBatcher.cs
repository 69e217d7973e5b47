using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vehicle
{

    /// <summary>
    /// Merges a car's visual meshes into one mesh with one submesh per source (renderer, submesh)
    /// pair. It disables the source renderers and redraws each pair every frame with
    /// Graphics.DrawMesh, keeping the original transforms in place.
    /// </summary>
    public class RaceCarMeshBatcher
    {
        //some parts should not be batched, such as the steering wheel, since we need to rotate them further
        public class MeshToRender
        {
            public Mesh mesh;
            public MeshRenderer renderer;
            /// <summary>
            /// Holds the matrix relative to visualsRoot when built. UpdateVisibility replaces it
            /// with the renderer's world matrix, which is what drawing uses.
            /// </summary>
            public Matrix4x4 localToWorld;
            public int origSubMeshIndex;
            /// <summary>
            /// Set by BuildUnifiedMesh to the submesh index in the unified mesh. Stays -1 if
            /// building fails before reaching this entry.
            /// </summary>
            public int batchedSubMeshIndex = -1;
            public bool visible = true;

            public MeshToRender()
            {}
            
            public MeshToRender(Mesh mesh, MeshRenderer renderer, Matrix4x4 localTrans, int submesh)
            {
                this.mesh = mesh;
                this.renderer = renderer;
                localToWorld = localTrans;
                this.origSubMeshIndex = submesh;
                batchedSubMeshIndex = -1;
            }

            public virtual void UpdateVisibility()
            {
                // Uses activeInHierarchy rather than renderer.enabled, since the batcher disables
                // every batched renderer itself.
                visible = renderer.gameObject.activeInHierarchy;
                localToWorld = renderer.transform.localToWorldMatrix;
            }

            public static int Compare(MeshToRender a, MeshToRender b)
            {
                // Larger triangle count first, and entries without a mesh sort last. The clamp
                // reduces the difference to a sign.
                return a.mesh != null && b.mesh != null ? Mathf.Clamp(b.mesh.GetTriangles(b.origSubMeshIndex).Length - a.mesh.GetTriangles(a.origSubMeshIndex).Length, -1, 1) : (a.mesh == null && b.mesh == null ? 0 : (a.mesh == null && b.mesh != null ? 1 : -1));
            }
        }

        public class MeshesPerMaterial
        {
            public Material mat;
            public List<MeshToRender> meshes = new List<MeshToRender>();

            public static int Compare(MeshesPerMaterial a, MeshesPerMaterial b)
            {
                // Materials with more entries come first.
                return Mathf.Clamp(b.meshes.Count - a.meshes.Count, -1, 1);
            }
        }

        private CommandBuffer commandBuffer = new CommandBuffer();
        RaceCarVisuals carVisuals;
        CameraManager cameraMgr;

        Mesh carMesh;
        Bounds carBounds;
        Transform rootTransform;
        List<MeshesPerMaterial> meshesPerMaterial;
        int vehicleLayer = 9;
        /// <summary>
        /// A negative value means draw on the "Vehicles" layer; any other value replaces it.
        /// </summary>
        int overrideLayer = -1;

        /// <summary>
        /// When set, every submesh is drawn with this material instead of its own.
        /// </summary>
        Material overrideMat = null;

        public RaceCarVisuals CarVisuals
        {
            get{ 
                return carVisuals;
            }
        }
        
        public CameraManager CameraMgr => cameraMgr;

        public int OverrideLayer
        {
            get{ 
                return overrideLayer;
            }

            set{ 
                overrideLayer = value;
            }
        }

        public Material OverrideMat
        {
            get{ 
                return overrideMat;
            }

            set{ 
                overrideMat = value;
            }
        }

        // keep CTOR for compatibility
        public RaceCarMeshBatcher()
        {
        }

        public RaceCarMeshBatcher(RaceCarVisuals visuals)
        {
            Init(visuals);
        }

        // the structure of the prefab's visuals will stay untouched for emitter's positions and other such stuff
        public void Init(RaceCarVisuals carVisuals)
        {
            this.carVisuals = carVisuals;

            cameraMgr = GameObject.FindObjectOfType<CameraManager>();

            rootTransform = carVisuals.visualsRoot;

            vehicleLayer = LayerMask.NameToLayer("Vehicles");

            // BuildUnifiedMesh reads the groups filled by the analysis, so this order is required.
            AnalyzeCarVisuals();
            BuildUnifiedMesh();
        }

        // First step: transform the objects' structure to batch by a specific mesh + material
        // This will: 
        // 1) Detect all the materials -> order by number of meshes
        // 2) Detect all the child objects -> order by the the number of triangles in their mesh
        private void AnalyzeCarVisuals()
        {
            // Inactive children are skipped, so they are neither batched nor disabled and keep
            // their own renderer.
            MeshRenderer[] allRenderers = carVisuals.visualsRoot.GetComponentsInChildren<MeshRenderer>(false);

            Matrix4x4 rootInverseTrans = rootTransform.worldToLocalMatrix;

            meshesPerMaterial = new List<MeshesPerMaterial>(4);
            for (int i = 0; i < allRenderers.Length; ++i)
            {
                MeshRenderer renderer = allRenderers[i];
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                if (meshFilter == null)
                    continue;

                if(IsBatcheable(renderer))
                {
                    Matrix4x4 localTransform = renderer.transform.localToWorldMatrix;
                    // Relative to visualsRoot, so the matrix does not depend on where the car sits
                    // at Init.
                    Matrix4x4 localToContainerTransform = rootInverseTrans * localTransform;

                    Mesh mesh = meshFilter.sharedMesh;

                    for(int submesh = 0; submesh < mesh.subMeshCount; ++submesh)
                    {
                        // The renderer needs at least one material per submesh. Reading
                        // "materials" gives per-renderer material instances.
                        Material mat = renderer.materials[submesh];

                        MeshesPerMaterial matMeshes =  FindOrCreateMaterialInfo(mat);
                        matMeshes.meshes.Add(new MeshToRender(mesh, renderer, localToContainerTransform, submesh));
                    }
                }
            }

            //the meshesPerMaterial List will define the submeshes. Each submesh will have his own material.
            //sort materials by number of meshes. We know we will need one indexBuffer for each one of the materials.
            meshesPerMaterial.Sort(new System.Comparison<MeshesPerMaterial>(MeshesPerMaterial.Compare));
            //we'll fill the indexBuffers to do it in the order of sorted materials (and, therefore, make sure the indexBuffers are already ordered)
            for (int i = 0; i < meshesPerMaterial.Count; ++i)
            {
                meshesPerMaterial[i].meshes.Sort(new System.Comparison<MeshToRender>(MeshToRender.Compare));
            }
        }

        // Looks for materials inside meshesPerMaterial and returns it if found
        // If no material matches the name of the one passed as a parameter, a new MeshesPerMaterial is added and returned
        private MeshesPerMaterial FindOrCreateMaterialInfo(Material mat)
        {
            MeshesPerMaterial meshMat = null;
            for(int i = 0; meshMat == null && i < meshesPerMaterial.Count; ++i)
            {
                MeshesPerMaterial curMeshMat = meshesPerMaterial[i];
                // Matched by name, not reference, so copies of one material from different
                // renderers share a group. Distinct materials with the same name also merge and
                // are drawn with the first one found.
                if(curMeshMat.mat.name == mat.name)
                { 
                    meshMat = curMeshMat;
                }
            }

            if(meshMat == null)
            {
                meshMat = new MeshesPerMaterial();
                meshMat.mat = mat;

                meshesPerMaterial.Add(meshMat);
            }

            return meshMat;
        }

        private bool IsBatcheable(MeshRenderer renderer)
        {
            Transform trans = renderer.transform;

            //we don't batch the steering wheel, since we turn it independently with another script
            bool foundSkippableParent = false;
            // Anything at or under steeringWheel is left out and keeps its own renderer. With no
            // steeringWheel set, the walk reaches the root and everything is batched.
            while(trans != null && !foundSkippableParent)
            {
                if(trans == carVisuals.steeringWheel)
                { 
                    foundSkippableParent = true;
                }
                else
                {
                    trans = trans.parent;
                }
            }

            return !foundSkippableParent;
        }

        // Second step: build meshes using the prepared structure and the previous analysis. All the submeshes will be inside a unified mesh, having
        // an individual index buffer for each one of them. Because vertex buffer will remain constant (no CPU skin needed) we take it from the original meshes.
        // 1) Calculate total verts and total indices of the current mesh
        // 2) Fill the vertIndexBuffers
        // 3) Create final mesh and set the buffers in the necessary order
        // 4) Calculate the bounds and tangents in the mesh
        private void BuildUnifiedMesh()
        {
            // A failure is logged instead of thrown, so Init still completes. Renderers disabled
            // before the failure stay disabled.
            try
            { 

            int totalVerts, totalIndices;
            CalculateTotalVertsAndIndices(out totalVerts, out totalIndices);

            // build buffers
            var finalVertices = new Vector3[totalVerts];
            var finalNormals = new Vector3[totalVerts];
            var finalUVs = new Vector2[totalVerts];

            List<int[]> indexBuffers = new List<int[]>();

            // Each entry copies its mesh's full vertex buffer, so a mesh with three submeshes is
            // copied three times. Indices are shifted onto their own copy: after a 100-vertex
            // mesh, the next entry's index 0 becomes 100.
            int currVertOffset = 0;
            for (int i = 0; i < meshesPerMaterial.Count; ++i)
            {
                MeshesPerMaterial mat = meshesPerMaterial[i];
                for (int j = 0; j < mat.meshes.Count; ++j)
                {
                    MeshToRender m = mat.meshes[j];
                    Mesh mesh = m.mesh;

                    //vertices can be directly added into the final buffers
                    int meshVertexCount = mesh.vertexCount;
                    // Vertices stay in each source mesh's own space, and the per-entry matrix
                    // places them at draw time. Each source mesh needs normals and UVs for every
                    // vertex.
                    for (int k = 0; k < meshVertexCount; ++k)
                    {
                        finalVertices[currVertOffset + k] = mesh.vertices[k];
                        finalNormals[currVertOffset + k] = mesh.normals[k];
                        finalUVs[currVertOffset + k] = mesh.uv[k];
                    }

                    //each submesh has its own index buffer
                    int[] origIndices = mesh.GetTriangles(m.origSubMeshIndex);
                    int[] offsetIndices = new int[origIndices.Length];
                    for(int k = 0; k < origIndices.Length; ++k)
                    {
                        offsetIndices[k] = origIndices[k] + currVertOffset;
                    }

                    // Matches the submesh slot that SetTriangles gives this buffer below.
                    m.batchedSubMeshIndex = indexBuffers.Count;
                    m.renderer.enabled = false; //we disable this renderer since we want to render the batched mesh now
                    indexBuffers.Add(offsetIndices);

                    currVertOffset += meshVertexCount;
                }
            }

            carMesh = new Mesh();
            carMesh.name = "Unified Mesh - " + carVisuals.name;

            // The mesh is not saved with the scene, and Unity does not unload it automatically.
            carMesh.hideFlags = HideFlags.HideAndDontSave;

            // Vertices go in before SetTriangles, which checks indices against the vertex count.
            carMesh.vertices = finalVertices;
            carMesh.normals = finalNormals;
            carMesh.uv = finalUVs;
            
            // Must be set before SetTriangles fills the slots.
            carMesh.subMeshCount = indexBuffers.Count;
            for(int i = 0; i < indexBuffers.Count; ++i)
            {
                int[] indices = indexBuffers[i];
                carMesh.SetTriangles(indices, i);
            }

            carMesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs set above.
            carMesh.RecalculateTangents();

            carBounds = carMesh.bounds;

            }
            catch (System.Exception e)
            {
                Logger.LogWarningFormat(LogChannels.Vehicles, "Error building unified mesh for {0}: {1}", carVisuals.name, e.ToString());
            }
        }

        /// <summary>
        /// The totals include the repeated vertex copies made for each entry.
        /// </summary>
        private void CalculateTotalVertsAndIndices(out int totalVerts, out int totalIndices)
        {
            totalVerts = 0;
            totalIndices = 0;
            for(int i = 0; i < meshesPerMaterial.Count; ++i)
            {
                MeshesPerMaterial mat = meshesPerMaterial[i];
                for(int j = 0; j < mat.meshes.Count; ++j)
                { 
                    MeshToRender m = mat.meshes[j];
                    totalVerts += m.mesh.vertexCount;
                    totalIndices += m.mesh.GetTriangles(m.origSubMeshIndex).Length;
                }
            }
        }

        // Final step: prepare for rendering
        // 1) Calculate if the submesh is visible
        // 2) draw the visible submeshes using DoRender().
		public void Render()
		{
            // Visibility runs first so drawing uses this frame's matrices.
            UpdateSubMeshVisibility();
            DoRender();
		}

        // initialize necessary values for current frame
        public void UpdateSubMeshVisibility()
        {
            for(int i = 0; i < meshesPerMaterial.Count; ++i)
            {
                MeshesPerMaterial mat = meshesPerMaterial[i];
                for(int j = 0; j < mat.meshes.Count; ++j)
                {
                    MeshToRender m = mat.meshes[j];
                    m.UpdateVisibility();
                }
            }
        }

        private void DoRender()
        {
            int layer = overrideLayer < 0 ? vehicleLayer : overrideLayer;
            for (int i = 0; i < meshesPerMaterial.Count; ++i)
            {
                MeshesPerMaterial mat = meshesPerMaterial[i];
                Material finalMat = overrideMat == null ? mat.mat : overrideMat;
                for (int j = 0; j < mat.meshes.Count; ++j)
                {
                    MeshToRender m = mat.meshes[j];

                    if(m.visible)
					{
                        // DrawMesh only queues for the current frame, so Render has to be called
                        // every frame. Each call draws one submesh with its source renderer's
                        // current matrix.
                        Graphics.DrawMesh(carMesh, m.localToWorld, finalMat, layer, null, m.batchedSubMeshIndex);
					}
                }
            }
        }
    }
}
