/*
 * Drives the visual side of a race car: it picks and sets up a reflection technique, pushes wheel
 * direction vectors to wheel shaders each frame, and eases the driver animators and steering wheel
 * toward the car's steering input. It also swaps every car material to a single invulnerability or
 * elimination material, and restores the originals from a snapshot. Paintjob and glass materials
 * are matched by exact shader name. Start calls Init(null) once, and Init fills the caches, hashes
 * and batcher that Update and the public swap methods rely on, so those methods need Init to have
 * run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Cinemachine;
using Render;
using Game;
using Vehicle;
using Game.UISystem;
using Shared.Vehicle;
using Shared.Inputs;
using ECS = global::ECS;
using UnityEngine.Serialization;
using Msg = Game.Msg;
using Game.Msg;
using Game.Extensions;
using Unity.Entities;
using Game.Messaging;
using System.Linq;
using Game.ModeFSM;
using System;

namespace Vehicle
{
    /// <summary>
    /// Expects RaceCar and LogicPlayer on the same GameObject, since Init looks both up with
    /// GetComponent; a missing RaceCar only disables the driver animation and the per-car
    /// reflection probe.
    /// </summary>
    public class RaceCarVisuals : MonoBehaviour
    {
        /// <summary>
        /// Values run from zero in order, so Count equals the number of real states (three).
        /// </summary>
        public enum MaterialSwapState
        {
            Default = 0,
            Invulnerable,
            Eliminated,

            //Store the overall count of this enum
            Count,
        };

        /// <summary>
        /// Both roots are dereferenced during Init by the motion blur and material snapshot
        /// gathering, so they must be assigned before Start.
        /// </summary>
        public Transform visualsRoot;
        public Transform wheelsRoot;

        /// <summary>
        /// Each fills every material slot of every snapshotted renderer while its state is active.
        /// </summary>
        public Material invulnerabilityMat;
        public Material eliminatedMat;
            
        /// <summary>
        /// Any wheel may be left unassigned, because AddWheelMaterials skips nulls. The two left
        /// wheels feed the outward vector -right and the two right wheels feed +right.
        /// </summary>
        public WheelVisualInfo frontLeftWheel;
        public WheelVisualInfo frontRightWheel;
        public WheelVisualInfo rearLeftWheel;
        public WheelVisualInfo rearRightWheel;

        public Animator[] driverAnimators;
        /// <summary>
        /// Maximum change of the smoothed steering value per second, in car steering units; it is
        /// multiplied by deltaTime each frame.
        /// </summary>
        public float maxAnimatorSteeringChangeVel = 5f;

        public Transform steeringWheel;
        /// <summary>
        /// Any value other than X, Y or Z falls back to the Y axis in UpdateSteeringWheel.
        /// </summary>
        public Axis steeringAngleLocalAxis = Axis.Y;
        /// <summary>
        /// Rotation at full steering; a smoothed steering of 1 turns the wheel 75 degrees from its
        /// rest pose.
        /// </summary>
        public float maxSteeringAngleDegs = 75f;

        public bool renderReflectionProbeOnlyOnce = false;        

        /// <summary>
        /// Matched against Shader.name by exact, case-sensitive string equality, both when finding
        /// and when assigning paintjob materials.
        /// </summary>
        public readonly string[] ValidPaintjobShaders = new string []{
            "Vehicle/Old/Vehicle Light Reflections Shader",
            "Vehicle/Old/Vehicle Shader",
            "Vehicle/Vehicle Standard Shader",
            "Vehicle/Vehicle Screen Reflections Shader",
        };
        public readonly string[] ValidGlassShaders = new string []{
            "Vehicle/Vehicle Glass Breakable Shader",
        };

        public MaterialSwapState MaterialState { get { return materialState; } }
        /// <summary>
        /// Stays null until Init has run GatherMotionBlurRenderers.
        /// </summary>
        public Renderer[] MotionBlurRenderers { get { return motionBlurRenderers; } }
        public Color MRTInfoCol {  get { return mrtInfoCol; } }
        public bool Highlighted {  get { return highlighted; } }            

        /// <summary>
        /// Holds only wheel materials that expose _OutDir; UpdateWheelMats writes to these every
        /// frame.
        /// </summary>
        private List<Material> leftWheelMats = new List<Material>();
        private List<Material> rightWheelMats = new List<Material>();
        /// <summary>
        /// -1 means Init has not yet resolved the property IDs.
        /// </summary>
        private int outDirHash = -1;
        private int downDirHash = -1;
        private int steeringHash = -1;
        /// <summary>
        /// Rest rotation captured in Init; each frame's steering rotation is composed onto it
        /// rather than onto the current rotation, so the angle never accumulates.
        /// </summary>
        private Quaternion defaultSteeringWheelRot = Quaternion.identity;

        /// <summary>
        /// Lets a second Init call without a camera return early.
        /// </summary>
        private bool initialized = false;
        private RaceCar car;
        private LogicPlayer player;
        /// <summary>
        /// Smoothed steering that trails car.Steer at a limited rate; it drives both the animators
        /// and the steering wheel.
        /// </summary>
        private float steering;

        // Material swap data

        public struct PairMeshMaterial
        {
            /// <summary>
            /// The renderer whose materials are swapped and later restored.
            /// </summary>
            public Renderer renderer;
            /// <summary>
            /// Snapshot of the renderer's materials at gather time; SwitchToDefaultMaterials
            /// assigns exactly this array back.
            /// </summary>
            public Material[] materials;
        }

        private MaterialSwapState materialState = MaterialSwapState.Default;
        /// <summary>
        /// Initial capacity of 64 entries; GatherInfoForInvulnerabilityPeriod clears it before
        /// refilling.
        /// </summary>
        private List<PairMeshMaterial> meshesWithMats = new List<PairMeshMaterial>(64);
        private bool highlighted = false;
        private Color mrtInfoCol = new Color(0f, 0f, 0f);
        private Renderer[] motionBlurRenderers;

        /// <summary>
        /// Only created in the reflection-probe quality modes for cars that are neither AI nor
        /// Attract input; when it is null, Update does no probe work.
        /// </summary>
        private ReflectionProbe reflectionProbe;
        private int numReflProbeRenders = 0;
        /// <summary>
        /// -1 means no probe render has been requested yet.
        /// </summary>
        private int renderId = -1;
        private int clipValueId;
        private int infoColorId;

        private Renderer[] renderers;
        /// <summary>
        /// Filled only in the screen-reflections path, so ClipCar changes nothing in the other
        /// reflection modes.
        /// </summary>
        private List<Renderer> clipRenderers = new List<Renderer>();

        /// <summary>
        /// Added at runtime only with screen reflections and exactly one local player; otherwise it
        /// stays null.
        /// </summary>
        private LastFrameReflections lastFrameRefl;

        /// <summary>
        /// Created in Init; the three swap methods set its OverrideMat, so they need Init to have
        /// run.
        /// </summary>
        private RaceCarMeshBatcher batcher;

        /// <summary>
        /// If Init(camera) ran before Start, the initialized flag makes this call return at once.
        /// </summary>
        void Start()
        {
            Init(null);
        }

        void Update()
        {
            float dt = Time.deltaTime;

            if (reflectionProbe != null)
            {
                // Starts a new render only after the previous one has finished, so at most one
                // probe render is in flight. The probe uses ViaScripting refresh, so this loop is
                // its only source of updates.
                if (renderId == -1 || reflectionProbe.IsFinishedRendering(renderId))
                {
                    renderId = reflectionProbe.RenderProbe();
                    numReflProbeRenders++;
                }
            }

            // All three steps read the car's current transform or steering each frame;
            // UpdateSteeringWheel uses the steering value that UpdateDriver has just smoothed.
            UpdateWheelMats();
            UpdateDriver(dt);
            UpdateSteeringWheel();
        }

        /// <summary>
        /// Returns early only when already initialized and no camera is given. A call with a camera
        /// repeats the whole setup, so its reflection search can use that camera's buffer.
        /// </summary>
        public void Init(RacingCamera racingCam)
        {
            if (initialized && racingCam == null)
                return;

            // Must come before SetUpReflections, whose probe branch reads car.InputType.
            car = GetComponent<RaceCar>();
            player = GetComponent<LogicPlayer>();
            clipValueId = Shader.PropertyToID("_ClipValue");
            infoColorId = Shader.PropertyToID("_InfoColor");

            SetUpReflections(racingCam);

            outDirHash = Shader.PropertyToID("_OutDir");
            downDirHash = Shader.PropertyToID("_DownDir");
            steeringHash = Animator.StringToHash("Steering");

            // The left list serves both left wheels and the right list serves both right wheels,
            // so one outward vector per side covers front and rear.
            AddWheelMaterials(frontLeftWheel, leftWheelMats);
            AddWheelMaterials(rearLeftWheel, leftWheelMats);
            AddWheelMaterials(frontRightWheel, rightWheelMats);
            AddWheelMaterials(rearRightWheel, rightWheelMats);

            // The snapshot is taken here, before any swap, so the default materials are what gets
            // cached.
            GatherInfoForInvulnerabilityPeriod();
            GatherMotionBlurRenderers();

            if (steeringWheel != null)
            {
                defaultSteeringWheelRot = steeringWheel.localRotation;
            }                

            batcher = new RaceCarMeshBatcher();

            initialized = true;
        }

        /// <summary>
        /// With more than one local player, this returns before any setup, so neither custom
        /// reflections nor a probe is created.
        /// </summary>
        private void SetUpReflections(RacingCamera racingCam)
        {
            // Force fallback to reflection probes in split screen
            if (GameSetupInfo.Instance.NumLocalPlayers > 1)
            {
                Logger.Log(LogChannels.Vehicles, "In Split/Screen we don't do custom reflections");
                return;
            }

            var options = GraphicsOptions.Instance;

            // THOUGHTS: This isn't in the most optimized form right now, but this is the
            // best I could do during the crunch of the ship.
            if (options.Reflections == GraphicsOptions.ReflectionsQuality.ScreenReflections)
            {
                // Collects each distinct shader that opted into screen reflections; the list is
                // handed to LastFrameReflections.
                var shaders = new List<Shader>();
                DoubleBufferRenderTexture doubleBufferRRT = null;

                // Assign screen reflections RRT if it exists
                if (racingCam)
                {
                    // A buffer under the given camera is preferred; the scene-wide search below is
                    // used only when none is found there.
                    doubleBufferRRT = racingCam.GetComponentInChildren<DoubleBufferRenderTexture>();
                }

                if (doubleBufferRRT == null)
                {
                    doubleBufferRRT = UnityEngine.Object.FindObjectOfType<DoubleBufferRenderTexture>();
                }

                // Without a buffer anywhere, the screen-reflection setup is skipped entirely and
                // no probe is created as a fallback.
                if (doubleBufferRRT != null)
                {
                    // Passing true includes inactive children, so parts that are enabled later are
                    // also configured.
                    renderers = GetComponentsInChildren<Renderer>(true);

                    for (int i = 0; i < renderers.Length; ++i)
                    {
                        var renderer = renderers[i];

                        foreach (var mat in renderer.materials)
                        {
                            // Only materials that have the _UseScreenReflections property are
                            // switched on and keyworded; other materials are left untouched.
                            if (mat.HasProperty("_UseScreenReflections"))
                            {
                                mat.SetFloat("_UseScreenReflections", 1f);
                                mat.EnableKeyword("_USE_LAST_FRAME_REFLECTIONS");

                                var shader = mat.shader;
                                // Contains keeps the list free of duplicates when many materials
                                // share a shader.
                                if (!shaders.Contains(shader))
                                {
                                    shaders.Add(shader);
                                }
                            }
                        }

                        // Exhaust renderers are excluded from clipping, so they stay fully visible
                        // when ClipCar(true) is called.
                        bool isExhaust = renderer.GetComponent<ExhaustFireFX>() != null;

                        // Only mesh and skinned-mesh renderers are clipped; particle, trail and
                        // other renderer types are never added.
                        if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                        {
                            if (!isExhaust)
                            {
                                clipRenderers.Add(renderer);
                            }
                        }
                    }

                    // The early return already limits this path to at most one local player; this
                    // check additionally requires exactly one.
                    if (GameSetupInfo.Instance.NumLocalPlayers == 1)
                    {
                        lastFrameRefl = gameObject.AddComponent<LastFrameReflections>();
                        lastFrameRefl.doubleBuffer = doubleBufferRRT;
                        lastFrameRefl.shaders = shaders.ToArray();
                    }
                }
            }
            else if (options.Reflections == GraphicsOptions.ReflectionsQuality.ReflectionProbeHigh ||
                     options.Reflections == GraphicsOptions.ReflectionsQuality.ReflectionProbeMedium)
            {
                // We do not need to do this check but I wanted to reduce the amount of additional reflection probes being created (for now).
                if (car != null &&
                    car.InputType != InputType.Attract &&
                    car.InputType != InputType.AI)
                {
                    // The probe is parented to the car and placed 2 units above its origin, so it
                    // follows the car.
                    var probeGO = new GameObject("Reflection Probe");
                    probeGO.transform.parent = transform;
                    probeGO.transform.localPosition = new Vector3(0f, 2f, 0f);
                    probeGO.transform.localRotation = Quaternion.identity;
                    probeGO.transform.localScale = new Vector3(1f, 1f, 1f);

                    reflectionProbe = probeGO.AddComponent<ReflectionProbe>();
                    reflectionProbe.nearClipPlane = 1f;
                    reflectionProbe.farClipPlane = 2000f;
                    // A 150 x 50 x 150 box with a 50-unit blend distance and importance 5.
                    reflectionProbe.size = new Vector3(150f, 50f, 150f);
                    reflectionProbe.blendDistance = 50.0f;
                    reflectionProbe.importance = 5;
                    // Inverting the mask of these three layers lets the probe capture everything
                    // except the car bodies, wheels and parts.
                    reflectionProbe.cullingMask = ~(LayerMask.GetMask("Vehicles", "Wheels", "VehicleParts")); // Negate the layers we don't want to render
                    reflectionProbe.mode = ReflectionProbeMode.Realtime;
                    reflectionProbe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;

                    // High renders all six faces in one update; Medium renders one face per
                    // update, spreading the cost over several frames.
                    if (options.Reflections == GraphicsOptions.ReflectionsQuality.ReflectionProbeHigh)
                    {
                        reflectionProbe.timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
                    }
                    else
                    {
                        reflectionProbe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
                    }
                }
            }
        }

        /// <summary>
        /// Includes inactive wheel parts and keeps only materials exposing _OutDir; the same
        /// material can be added once per slot that holds it.
        /// </summary>
        private void AddWheelMaterials(WheelVisualInfo wheel, List<Material> listMats)
        {
            if (wheel == null)
                return;

            var renderers = wheel.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                foreach (var mat in renderer.materials)
                {
                    if (mat.HasProperty("_OutDir"))
                    {
                        listMats.Add(mat);
                    }
                }
            }
        }

        /// <summary>
        /// With clip true, the renderers draw only their shadows, so the body is hidden while still
        /// casting shadows; false restores normal rendering with shadows.
        /// </summary>
        public void ClipCar(bool clip)
        {
            foreach (var renderer in clipRenderers)
            {
                renderer.shadowCastingMode = clip ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// Under visualsRoot this takes active renderers of every type, but under wheelsRoot only
        /// active MeshRenderers; particle renderers are then removed from the combined list.
        /// </summary>
        private void GatherMotionBlurRenderers()
        {
            var rendererList = new List<Renderer>();

            var renderers = visualsRoot.GetComponentsInChildren<Renderer>();
            var wheelRenderers = wheelsRoot.GetComponentsInChildren<MeshRenderer>();

            rendererList.AddRange(renderers);
            rendererList.AddRange(wheelRenderers);

            //Remove any particle system renderers
            for (int i = rendererList.Count - 1; i >= 0; --i)
            {
                if (rendererList[i] is ParticleSystemRenderer)
                {
                    rendererList.RemoveAt(i);
                }
            }

            motionBlurRenderers = rendererList.ToArray();            
        }

        /// <summary>
        /// Looks first for a LODGroup on a child named Driver. If none is found and animators
        /// exist, it falls back to a LODGroup on this object or a parent. It then destroys the
        /// children that contain skinned meshes, clears the animator list and removes the LODGroup
        /// component.
        /// </summary>
        private void RemoveSkinnedDriveLODs()
        {
            Transform driverTransform = transform.Find("Driver");
            LODGroup driverLOD = driverTransform != null ? driverTransform.GetComponent<LODGroup>() : null;
            // This fallback is only tried when driverAnimators has entries.
            if (driverLOD == null && driverAnimators.Length > 0)
            {
                driverLOD = GetComponentInParent<LODGroup>();
                if (driverLOD != null)
                {
                    driverTransform = driverLOD.transform;
                }
            }

            if (driverLOD == null)
            {
                Logger.LogFormat("Unable to find the driver for car {0}", name);
                return;
            }

            // Delete all unused lods
            for (int i = driverTransform.childCount - 1; i >= 0; --i)
            {
                Transform child = driverTransform.GetChild(i);
                if (child.GetComponentInChildren<SkinnedMeshRenderer>() != null)
                    Destroy(child.gameObject);
            }

            driverAnimators = new Animator[] { };

            Destroy(driverLOD);
        }

        /// <summary>
        /// Vectors are recomputed every frame in world space, so wheel shaders follow the car's
        /// roll and turning. Left materials get -right, right materials get +right, and both get
        /// -up.
        /// </summary>
        private void UpdateWheelMats()
        {
            Vector3 down = -transform.up;
            Vector3 right = transform.right;
            Vector3 left = -right;

            foreach (var mat in leftWheelMats)
            {
                mat.SetVector(outDirHash, left);
                mat.SetVector(downDirHash, down);
            }

            foreach (var mat in rightWheelMats)
            {
                mat.SetVector(outDirHash, right);
                mat.SetVector(downDirHash, down);
            }
        }

        private void UpdateDriver(float dt)
        {
            if (car == null)
            {
                return;
            }

            // Update car simulated steering value delta
            float steerChange = car.Steer - steering;
            // Example: with a rate of 5 and dt of 0.02, the allowed step is 0.1. If car.Steer is 1
            // and steering is 0, the change of 1 is clamped to 0.1, so steering becomes 0.1 and
            // needs about ten frames to reach 1.
            float steeringVelChange = maxAnimatorSteeringChangeVel * dt;
            steerChange = Mathf.Clamp(steerChange, -steeringVelChange, steeringVelChange);
            steering += steerChange;

            // Update driver animator
            if (car != null && driverAnimators != null)
            {
                foreach (var animator in driverAnimators)
                {
                    // Every animator gets the same smoothed value under the Steering parameter
                    // hash resolved in Init.
                    animator.SetFloat(steeringHash, steering);
                }
            }
        }

        /// <summary>
        /// Example: with a smoothed steering of 0.5, a 75-degree maximum and the Y axis, the wheel
        /// turns 37.5 degrees about its local Y from the rest rotation captured in Init.
        /// </summary>
        private void UpdateSteeringWheel()
        {
            if(steeringWheel == null)
            {
                return;
            }

            Vector3 localAxis;
            switch (steeringAngleLocalAxis)
            {
                case Axis.X:
                    { localAxis = new Vector3(1f, 0f, 0f); break; }
                case Axis.Y:
                    { localAxis = new Vector3(0f, 1f, 0f); break; }
                case Axis.Z:
                    { localAxis = new Vector3(0f, 0f, 1f); break; }
                default:
                    { localAxis = new Vector3(0f, 1f, 0f); break; }
            }

            Quaternion deltaRot = Quaternion.AngleAxis(steering * maxSteeringAngleDegs, localAxis);
            // Multiplying the rest rotation on the right applies the turn about the wheel's own
            // local axis.
            Quaternion newRot = defaultSteeringWheelRot * deltaRot;
            steeringWheel.localRotation = newRot;
        }

        /// <summary>
        /// Clearing first means each run replaces the snapshot instead of appending to it; inactive
        /// renderers under both roots are included, and the state is reset to Default.
        /// </summary>
        private void GatherInfoForInvulnerabilityPeriod()
        {
            meshesWithMats.Clear();

            var rendererList = visualsRoot.GetComponentsInChildren<Renderer>(true);
            AddRenderersToMatInfo(rendererList);

            var wheelRenderers = wheelsRoot.GetComponentsInChildren<Renderer>(true);
            AddRenderersToMatInfo(wheelRenderers);

            materialState = MaterialSwapState.Default;
        }

        /// <summary>
        /// Adds one snapshot entry per renderer, holding a separate array that keeps the renderer's
        /// current materials slot by slot.
        /// </summary>
        private void AddRenderersToMatInfo(Renderer[] renderers)
        {
            for (int i = 0; i < renderers.Length; ++i)
            {
                var renderer = renderers[i];

                var pair = new PairMeshMaterial();
                pair.renderer = renderer;
                pair.materials = new Material[renderer.materials.Length];

                for(int m = 0; m < renderer.materials.Length; ++m)
                {
                    pair.materials[m] = renderer.materials[m];
                }

                meshesWithMats.Add(pair);
            }
        }

        //Quick way to override all of the car visuals to be one material
        public void SwitchMaterialToInvulnerability()
        {
            if (materialState != MaterialSwapState.Eliminated)
            {
                for (int i = 0; i < meshesWithMats.Count; ++i)
                {
                    Renderer renderer = meshesWithMats[i].renderer;

                    //Set all of the materials to be the invulnerability mat
                    var choppedMats = new Material[renderer.materials.Length];
                    for (int m = 0; m < choppedMats.Length; ++m)
                    {
                        choppedMats[m] = invulnerabilityMat;
                    }

                    //Once we are finished, assign the array of materials to the renderer (nice with material property block)
                    renderer.materials = choppedMats;
                }

                // The batcher is given the same override so that its output matches the swapped
                // renderers.
                batcher.OverrideMat = invulnerabilityMat;

                materialState = MaterialSwapState.Invulnerable;
            }
        }

        /// <summary>
        /// Restores the snapshot from any state, including Eliminated, and clears the batcher
        /// override. Materials are restored before LastFrameReflections re-initializes them and
        /// before the highlight state is reapplied.
        /// </summary>
        public void SwitchToDefaultMaterials()
        {
            for (int i = 0; i < meshesWithMats.Count; ++i)
            {
                var pair = meshesWithMats[i];
                pair.renderer.materials = pair.materials;
            }

            batcher.OverrideMat = null;

            materialState = MaterialSwapState.Default;

            if (lastFrameRefl != null)
            {
                lastFrameRefl.InitMaterials();
            }

            // Reapply material properties
            SetHighlightedAsTarget(highlighted);
        }

        /// <summary>
        /// Unlike the invulnerability swap, this has no state check, so it also replaces an active
        /// invulnerability override.
        /// </summary>
        public void SwitchMaterialToEliminated()
        {
            for (int i = 0; i < meshesWithMats.Count; ++i)
            {
                Renderer renderer = meshesWithMats[i].renderer;

                //Set all of the materials to be the elimninated mat
                var choppedMats = new Material[renderer.materials.Length];
                for (int m = 0; m < choppedMats.Length; ++m)
                {
                    choppedMats[m] = eliminatedMat;
                }

                //Once we are finished, assign the array of materials to the renderer (nice with material property block)
                renderer.materials = choppedMats;
            }

            batcher.OverrideMat = eliminatedMat;

            materialState = MaterialSwapState.Eliminated;
        }

        /// <summary>
        /// Returns null when no MeshRenderer under visualsRoot has a paintjob shader as its first
        /// shared material.
        /// </summary>
        public Material GetPaintjobMaterial()
        {
            return FindMaterialOfShader(ValidPaintjobShaders);
        }

        /// <summary>
        /// Sets the paintjob material, then shows each PaintjobPart whose IsPartInPaintjob accepts
        /// the paintjob's name and hides the others, inactive parts included.
        /// </summary>
        public void AssignPaintjob(PaintjobInfo paintjobInfo, bool changeSharedMat)
        {
            Material paintMat = paintjobInfo.material;
            
            AssignPaintjobMaterial(paintMat, changeSharedMat);

            PaintjobPart[] paintjobParts = GetComponentsInChildren<PaintjobPart>(true);
            foreach (var part in paintjobParts)
            {
                bool partInPaintjob = part.IsPartInPaintjob(paintjobInfo.name);
                part.gameObject.SetActive(partInPaintjob);
            }
        }

        public void AssignPaintjobMaterial(Material mat, bool changeSharedMat)
        {
            AssignMaterialToRenderersWithShader(mat, ValidPaintjobShaders, changeSharedMat);            
        }

        public Material GetGlassMaterial()
        {
            return FindMaterialOfShader(ValidGlassShaders);
        }

        public void AssignGlassMaterial(Material mat, bool changeSharedMat)
        {
            AssignMaterialToRenderersWithShader(mat, ValidGlassShaders, changeSharedMat);
        }

        /// <summary>
        /// Checks only the first shared material of each MeshRenderer, including inactive ones, and
        /// returns the first match in hierarchy order; the loop stops as soon as one is found.
        /// </summary>
        private Material FindMaterialOfShader(string[] shaders)
        {
            Material foundMat = null;

            MeshRenderer[] renderers = visualsRoot.GetComponentsInChildren<MeshRenderer>(true);
            for(int i = 0; i < renderers.Length && foundMat == null; ++i)
            {
                Material foundShaderMat = renderers[i].sharedMaterial;

                string shaderName = foundShaderMat.shader.name;
                bool shaderFound = false;
                for (int s = 0; !shaderFound && s < shaders.Length; s++)
                {
                    shaderFound = (shaderName == shaders[s]);
                }

                if (shaderFound)
                    foundMat = foundShaderMat;
            }

            return foundMat;
        }

        /// <summary>
        /// Validates that mat's own shader is in the list and leaves every renderer untouched if it
        /// is not. Otherwise it replaces each matching slot in all renderers under visualsRoot.
        /// Example: slots [paint shader, glass shader] with the paintjob list become [mat, glass
        /// shader].
        /// </summary>
        private void AssignMaterialToRenderersWithShader(Material mat, string[] shaders, bool changeSharedMat)
        {
            string shaderName = mat.shader.name;
            bool validShader = false;
            for (int i = 0; i < shaders.Length && !validShader; i++)
            {
                validShader = (shaderName == shaders[i]);
            }

            if (!validShader)
            {
                string str = string.Format("Passed an invalid material (shader = [{0}]). Valid materials: ", shaderName);
                for (int i = 0; i < shaders.Length; ++i)
                {
                    str = str + "[" + shaders[i] + "], ";
                }

                return;
            }

            Renderer[] renderers = visualsRoot.GetComponentsInChildren<Renderer>(true);
            for(int r = 0; r < renderers.Length; ++r)
            {
                Material[] renderMats = renderers[r].sharedMaterials;

                for (int m = 0; m < renderMats.Length; ++m)
                {
                    Material renderMat = renderMats[m];
                    // Empty slots or slots without a shader are skipped and keep their current
                    // value.
                    if (renderMat != null && renderMat.shader != null)
                    {
                        shaderName = renderMat.shader.name;
                        validShader = false;
                        for (int i = 0; i < shaders.Length && !validShader; i++)
                        {
                            validShader = (shaderName == shaders[i]);
                        }
                        
                        if (validShader)
                        {
                            renderMats[m] = mat;
                        }
                    }
                }

                // The updated array always goes to the renderer's materials; it also replaces the
                // sharedMaterials only when changeSharedMat is true.
                renderers[r].materials = renderMats;
                if (changeSharedMat)
                {
                    renderers[r].sharedMaterials = renderMats;
                }
            }
        }

        public void PrepareAllMaterialsForMRT()
        {
        }

        public void SetHighlightedAsTarget(bool isTarget)
        {
        }

        public void SetMRTInfoCol(Color c)
        {
        }
    }
}
