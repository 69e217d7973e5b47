/*
 * Builds and animates a menu model of a cup as a tetrahedron made of four separate triangular
 * faces. Init bakes one 1024x1024 texture with four quadrants: it crops each event's track image,
 * picks an event-type icon for each, and composites them with overlay and albedo textures through
 * a hidden camera that renders a full-screen quad. It then builds four face meshes that share one
 * static geometry but sample different UV quadrants. Init also places the faces around the root so
 * they form the closed shape and stores those poses as defaults. After that, Update runs a
 * timer-driven state machine: shelf idle, selected idle with beats and spins, and an opening
 * fall-apart where faces drop onto table positions and then close again. Public calls such as
 * SelectGizmo, AppearOnTable and CloseGizmo only switch the state and reset timers, and Update
 * performs all movement.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Shared.Maths;
using STC2;

/// <summary>
/// Handles the in-menu 3D model rendering for a cup's gizmo.
/// </summary>
public class CupGizmo : MonoBehaviour
{
    /// <summary>
    /// Top-level animation state. Transitions run IdleOnShelf ↔ IdleSelected, then AppearingOnTable
    /// → Opening → Open → Closing → IdleOnShelf.
    /// </summary>
    public enum State
    {
        IdleOnShelf = 0,
        IdleSelected = 1,
        AppearingOnTable = 2,
        Opening = 3,
        Open = 4,
        Closing = 5,
        Count = 6
    }
    /// <summary>
    /// While selected, the model cycles Idle, Beat, Idle, Beat, Idle, Spinning and then repeats, as
    /// driven by substateIterCount.
    /// </summary>
    public enum IdleSelectedSubstate
    {
        Idle = 0,
        Beat = 1,
        Spinning = 2,
        Count = 3
    }
    /// <summary>
    /// Opening moves every face to a raised spot above its table position, then lowers each face
    /// onto that spot.
    /// </summary>
    public enum OpeningSubstate
    {
        GoingToDropPoint = 0,
        Dropping = 1,

        Count = 2
    }

    /// <summary>
    /// Editor gizmo proportions: the base triangle has side 1 and is centred on the origin, and
    /// TopPointY is the apex height above it.
    /// </summary>
    public const float TopPointY = 0.8164966f;
    public const float TriangleHeight = 0.8660254f;

    [Header("Tetrahedron Generation")]
    public Shader faceCompositingShader;
    public Shader cropTextureShader;
    public GameObject dropVFX;
    /// <summary>
    /// These are packed as (minX, minY, maxX, maxY) into the compositing shader's
    /// _EventTypeMinMaxPos vector.
    /// </summary>
    public Vector2 minIconPos = new Vector2(0.421875f, 0.34375f);
    public Vector2 maxIconPos = new Vector2(0.578125f, 0.50f);
    /// <summary>
    /// Uniform size factor for the face transforms, the editor wireframe and all open, mid and drop
    /// positions, which are given in unscaled units.
    /// </summary>
    public float scale = 10.0f;

    /// <summary>
    /// Seconds over which the root and faces ease back to their defaults after entering
    /// IdleOnShelf.
    /// </summary>
    [Header("State stuff")]
    public float timeToReturnToDefaultPosInIdleState = 0.25f;

    /// <summary>
    /// Seconds the selected model holds still before each beat or spin.
    /// </summary>
    public float idleSelTimeIdleToMove = 0.5f;

    public float idleSelbeatDuration = 0.5f;
    /// <summary>
    /// Face displacement factor over a beat. A value of 1 is the rest pose and the peak 1.1 pushes
    /// faces 1–3 outward by 10%.
    /// </summary>
    public AnimationCurve idleSelBeatAnimCurve = new AnimationCurve(
        new Keyframe(0f, 1f),
        new Keyframe(0.5f, 1.1f),
        new Keyframe(1f, 1f)
    );

    public float idleSelSpinningDuration = 0.5f;
    public InterpolationType idleSelSpinningInterpType = InterpolationType.EaseOutQuintic;

    public InterpolationType openingInterpType = InterpolationType.EaseOutQuintic;
    public InterpolationType closingInterpType = InterpolationType.EaseOutQuintic;

    /// <summary>
    /// Every array below is indexed by face 0–3, so each one needs at least four entries.
    /// </summary>
    [Header("Open Position")]
    public float[] openingOffset = new float[] { 0f, 0.15f, 0.3f, 0.45f };
    public float[] openingDurations = new float[] { 0.5f, 1f, 0.9f, 0.8f };
    public float[] closingDurations = new float[] { 0.5f, 1f, 0.9f, 0.8f };
    public Vector3[] openPositions = new Vector3[]
    {
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.65f, 0, 0.30f),
        new Vector3(1.3f, 0, 0.00f),
        new Vector3(1.95f, 0, 0.30f)
    };
    public Vector3[] openEulerAngles = new Vector3[]
    {
        new Vector3(90.0f, 0f, 0),
        new Vector3(-90.0f, 180f, 0),
        new Vector3(90.0f, 0, 0.0f),
        new Vector3(-90.0f, 180, 0)
    };
    /// <summary>
    /// Extra lift added to the halfway point between the default and open positions, so faces arc
    /// upward while travelling.
    /// </summary>
    public Vector3[] midPosOffsets = new Vector3[]
    {
        new Vector3(0f, 0f, 0f),
        new Vector3(0f, 1f, 0f),
        new Vector3(0f, 0.75f, 0f),
        new Vector3(0f, 0.5f, 0f),
    };
    public Vector3[] midPosEulerAngles = new Vector3[]
    {
        new Vector3(90.0f, 0f, 0),
        new Vector3(90.0f, -180f, 0),
        new Vector3(90.0f, 180, 0.0f),
        new Vector3(90.0f, 90, 0)
    };
    /// <summary>
    /// Per-face delay, in seconds after the Dropping substate starts, before that face begins
    /// falling.
    /// </summary>
    public float[] dropTimeOffsets = new float[] { 0f, 0.05f, 0.1f, 0.15f };
    public float timeDropping = 0.1f;
    /// <summary>
    /// Height above the open position, in unscaled units, from which each face drops. With scale 10
    /// this is 1.5 units.
    /// </summary>
    public float heightToDrop = 0.15f;
    public InterpolationType finalDropInterpType = InterpolationType.EaseOutBack;
    /// <summary>
    /// Slot passed to MenuBackground.ResetGizmoPositionToInitial when closing finishes.
    /// </summary>
    int index = -1;

    /// <summary>
    /// Set by every CloseGizmo call and read once when closing completes.
    /// </summary>
    bool resetGizmoToDefaultPosWhenClosing = true;
    /// <summary>
    /// One flag per face so the landing VFX plays only once per open. It is replaced with a fresh
    /// array at each state change that starts or ends a drop.
    /// </summary>
    bool[] dropVFXPlayed = new bool[4];
    public CupDefinition Cup => cup;

    public bool Initialized => initialized;
    public State CurrState => state;
    public float StateTimer => timer;

    public Transform[] Faces => faces;

    #region VARIABLES
    CupDefinition cup;
    bool initialized = false;

    // State
    State state = State.IdleOnShelf;
    /// <summary>
    /// Seconds since the last state change. It advances every frame in every state.
    /// </summary>
    float timer = 0f;
    /// <summary>
    /// Seconds since the last substate change. Only UpdateIdleSelected and UpdateOpening advance
    /// it.
    /// </summary>
    float substateTimer = 0f;

    // Idle selected stuff
    IdleSelectedSubstate idleSelSubstate = IdleSelectedSubstate.Idle;
    /// <summary>
    /// Beats done since the last spin. It reaches 2 before a spin is chosen.
    /// </summary>
    int substateIterCount = 0;

    // Opening stuff
    OpeningSubstate openingSubstate = OpeningSubstate.GoingToDropPoint;
    Shared.GameObjectPool dropVFXPool;

    // ref for generation
    static Mesh[] faceMeshes = null;
    static Camera renderCam;
    /// <summary>
    /// Each instance has its own buffer, but all of them are replayed through the one static
    /// renderCam.
    /// </summary>
    CommandBuffer cmdBuffer;
    Material faceCompositionMat;
    Material cropTextureMat;

    static Mesh quadMesh;
    static Vector3[] quadVerts;
    static Vector2[] quadUVs;
    static int[] quadIndices;

    Texture2D texture;
    Material mat;
    Transform[] faces;

    // Default rotation for face
    Quaternion defaultRot;

    // Store default faces rot & pos 
    Vector3[] facesDefaultPos = new Vector3[4];
    Quaternion[] facesDefaultRot = new Quaternion[4];

    #endregion


    void Start()
    {

    }

    /// <summary>
    /// Adds the frame delta to the state timer first, so each state handler sees time already
    /// including this frame.
    /// </summary>
    void Update()
    {
        float dt = Time.deltaTime;
        timer += dt;

        switch (state)
        {
            case State.IdleOnShelf:
                UpdateIdleOnShelf();
                break;
            case State.IdleSelected:
                UpdateIdleSelected(dt);
                break;
            case State.AppearingOnTable:
                UpdateAppearingOnTable();
                break;
            case State.Opening:
                UpdateOpening(dt);
                break;
            case State.Open:
                UpdateOpen();
                break;
            case State.Closing:
                UpdateClosing();
                break;
        }
    }

    /// <summary>
    /// The camera is static and shared. Clearing the reference makes the next Init on any instance
    /// build a new one.
    /// </summary>
    void OnDestroy()
    {
        if (renderCam != null)
        {
            Destroy(renderCam);
        }
        renderCam = null;
    }

    /// <summary>
    /// Editor-only wireframe of a regular tetrahedron in the object's local space, scaled like the
    /// faces.
    /// </summary>
    void OnDrawGizmos()
    {
        // Apex first, then a base triangle whose corner z values (-h/3, -h/3, 2h/3) sum to zero,
        // which centres the base on the origin.
        Vector3[] verts = new Vector3[]
        {
            new Vector3(0f, TopPointY, 0f),
            new Vector3(-0.5f, 0f, -TriangleHeight / 3f),
            new Vector3(0.5f, 0f, -TriangleHeight / 3f),
            new Vector3(0f, 0f, 2f * TriangleHeight / 3f),
        };

        for (int i = 0; i < verts.Length; i++)
        {
            verts[i] *= scale;
        }

        Gizmos.color = Color.green;

        Gizmos.matrix = transform.localToWorldMatrix;


        // Connects every pair i<j of the four corners, which gives the six edges.
        for (int i = 0; i < 4; i++)
        {
            var pA = verts[i];
            for (int j = i + 1; j < 4; j++)
            {
                var pB = verts[j];
                Gizmos.DrawLine(pA, pB);
            }
        }
    }

    /// <summary>
    /// Does nothing when cup is null, and Initialized then stays false. Init also reads the cup's
    /// first four events, so Events needs at least four entries.
    /// </summary>
    public void Init(CupDefinition cup, int index)
    {
        if (cup == null)
        {
            return;
        }
        this.cup = cup;
        this.index = index;
        // Pool of drop effects, sized for one per face.
        dropVFXPool = new Shared.GameObjectPool(dropVFX, 4, 4);
        // The texture and material must exist before CreateFaces, which assigns mat to each face's
        // renderer.
        CreateCupTextureAndMat();
        CreateFacesGeometry();
        CreateFaces();

        // Captured after the faces are laid out, so these values are the closed pose that
        // ForceGizmoToDefault restores.
        defaultRot = transform.localRotation;

        for (int i = 0; i < faces.Length; ++i)
        {
            facesDefaultPos[i] = faces[i].localPosition;
            facesDefaultRot[i] = faces[i].localRotation;
        }
        initialized = true;
    }

    /// <summary>
    /// Builds 12 vertices as four nested copies (rings) of a unit triangle, one ring every three
    /// vertices. Ring 0 forms the front face and ring 3 the back face, and rings 0–1, 1–2 and 2–3
    /// are joined by side strips. One mesh is made per face, differing only in UVs.
    /// </summary>
    static void CreateFacesGeometry()
    {
        if (faceMeshes != null)
        {
            return;
        }
        Vector3[] verts = new Vector3[4 * 3];
        Vector3[] normals = new Vector3[4 * 3];
        Vector2[] uvs = new Vector2[4 * 3];

        // Base triangle with side 1, centred on its centroid: the apex sits 2h/3 above it and the
        // base h/3 below.
        verts[0] = new Vector3(0f, 2f * TriangleHeight / 3f, 0f);
        verts[1] = new Vector3(-0.5f, -TriangleHeight / 3f, 0f);
        verts[2] = new Vector3(0.5f, -TriangleHeight / 3f, 0f);
        uvs[0] = new Vector2(1f / 2f, TriangleHeight);
        uvs[1] = new Vector2(1f, 0f);
        uvs[2] = new Vector2(0f, 0f);

        // Create two more faces normal faces as well as small faces within the original
        for (int i = 3; i >= 0; --i)
        {
            // Ring scales and z offsets: ring 0 is 0.98 at +0.01, ring 1 is 1.0 at 0, ring 2 is
            // 0.92 at -0.04 and ring 3 is 0.9 at -0.05. The loop runs from 3 down to 0 because
            // ring 0 overwrites verts[0..2], the base every ring reads.
            float scale = 1f;
            Vector3 offset;
            if (i == 3 || i == 0)
            {
                scale = (i == 0) ? 0.980f : 0.900f;
                offset = (i == 0) ? new Vector3(0f, 0f, 0.01f) : new Vector3(0f, 0f, -0.05f);
            }
            else
            {
                scale = (i == 1) ? 1f : 0.92f;
                offset = (i == 1) ? new Vector3(0f, 0f, 0f) : new Vector3(0f, 0f, -0.04f);
            }

            // Set verts & texture coords
            for (int v = 0; v < 3; ++v)
            {
                // Scales about the centroid, then shifts in z. For example, the ring 3 apex is (0,
                // 0.9·2h/3, -0.05).
                verts[3 * i + v] = scale * verts[v] + offset;
                // Scales the UVs about (0.5, 0.5) by the same factor, so inner rings sample a
                // slightly smaller triangle of the same image.
                uvs[3 * i + v] = new Vector2(0.5f, 0.5f) + scale * (uvs[v] - new Vector2(0.5f, 0.5f));
            }
        }

        // Perpendicular to screen for normal faces
        normals[0] = normals[1] = normals[2] = new Vector3(0f, 0f, 1f);
        // The back face, ring 3, points toward -z.
        normals[9] = normals[10] = normals[11] = new Vector3(0f, 0f, -1f);

        // Set small faces normal
        for (int i = 0; i < 3; ++i)
        {
            // Side-strip rings use radial normals taken from ring 0's corners. By this point
            // verts[0..2] already hold ring 0, not the original triangle.
            normals[3 + i] = verts[i].normalized;
            normals[6 + i] = verts[i].normalized;
        }

        // Setup triangles
        int[] tris = new int[60];

        // Normal face
        tris[0] = 0;
        // Front face from ring 0. The back face below lists 9, 11, 10 in reverse order so it faces
        // the other way.
        tris[1] = 1;
        tris[2] = 2;

        tris[3] = 9;
        tris[4] = 11;
        tris[5] = 10;

        // Faces internal faces
        for (int i = 0; i < 3; ++i)
        {
            for (int v = 0; v < 3; ++v)
            {
                // Each of the 3 ring pairs has 3 edges, and each edge gets two triangles: 9 quads
                // × 6 indices = 54, placed after the first 6. That fills exactly 60 slots.
                int gVert = 3 * i + v;
                int next = (v + 1) % 3;

                // Joins corner v and the next corner on ring i to the same two corners on ring
                // i+1.
                tris[6 + 6 * gVert] = 3 * i + v;
                tris[6 + 6 * gVert + 1] = 3 * (i + 1) + next;
                tris[6 + 6 * gVert + 2] = 3 * i + next;
                tris[6 + 6 * gVert + 3] = 3 * i + v;
                tris[6 + 6 * gVert + 4] = 3 * (i + 1) + v;
                tris[6 + 6 * gVert + 5] = 3 * (i + 1) + next;
            }
        }

        faceMeshes = new Mesh[4];
        for (int i = 0; i < 4; ++i)
        {
            faceMeshes[i] = new Mesh();
            faceMeshes[i].name = $"Tetrahedron_Face_{i + 1}";
            faceMeshes[i].hideFlags = HideFlags.HideAndDontSave;
            
            // Face i samples one quadrant of the 2x2 atlas. For example, i = 3 gives u 0.5–1 and v
            // 0.5–1, while i = 0 gives u 0–0.5 and v 0–0.5.
            float uMin = ((i % 2) * 0.5f);
            float uMax = uMin + 0.5f;
            float vMin = ((i / 2) * 0.5f);
            float vMax = vMin + 0.5f;

            Vector2[] faceUVs = new Vector2[12];
            for (int u = 0; u < faceUVs.Length; ++u)
            {
                faceUVs[u] = new Vector2(Mathf.Lerp(uMin, uMax, uvs[u].x), Mathf.Lerp(vMin, vMax, uvs[u].y));
            }

            // Every mesh is given the same vertex, normal and triangle arrays, so only the UVs
            // differ.
            faceMeshes[i].vertices = verts;
            faceMeshes[i].normals = normals;
            faceMeshes[i].uv = faceUVs;
            faceMeshes[i].triangles = tris;
            faceMeshes[i].RecalculateBounds();
        }
    }

    /// <summary>
    /// Creates four child faces at the origin, then places faces 1–3 so they stand around face 0,
    /// which lies flat. Orientation uses world-space LookAt, so the root's world rotation is
    /// cleared for the duration.
    /// </summary>
    void CreateFaces()
    {
        Quaternion originalRot = transform.rotation;
        // LookAt works in world space. With an identity root rotation, world directions equal
        // local directions.
        transform.rotation = Quaternion.identity;

        faces = new Transform[4];

        for (int i = 0; i < 4; ++i)
        {
            GameObject go = new GameObject($"Face_{i} - {name}");
            Transform faceT = go.transform;
            faces[i] = faceT;
            faceT.parent = transform;
            faceT.localPosition = new Vector3(0f, 0f, 0f);
            faceT.localRotation = Quaternion.identity;
            // Each face is scaled here, so only positions need an explicit scale factor later.
            faceT.localScale = new Vector3(1f, 1f, 1f) * scale;

            MeshFilter meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.mesh = faceMeshes[i];

            MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
            meshRenderer.material = mat;
        }

        float s2 = Mathf.Sqrt(2f);
        // Rotates face 0 so its triangle lies flat as the base.
        faces[0].localEulerAngles = new Vector3(90f, 0f, 0f);

        // facePosVec = (0, 2√2/3, 1/3) is a unit vector, since 8/9 + 1/9 = 1.
        float l = 1f / 3f;
        float r = 2f * s2 / 3f;
        Vector3 facePosVec = new Vector3(0f, r, l);
        // (0, l, -r) is perpendicular to (0, r, l) because r·l − l·r = 0. It is used as the face's
        // forward direction, with facePosVec as up.
        Vector3 invPosFaceVec = new Vector3(0f, facePosVec.z, -facePosVec.y);
        // faces[3].position is the root's world position, so adding the direction makes the face
        // look along invPosFaceVec.
        faces[3].LookAt(faces[3].position + invPosFaceVec, facePosVec);

        // Normal side 3
        Vector3 tPos0 = new Vector3(0f, 0, -0.28867513f) + facePosVec * 0.28867513f;
        faces[3].localPosition = scale * (tPos0);

        // Normal side 1
        Matrix4x4 rot = Matrix4x4.Rotate(Quaternion.Euler(0f, 120f, 0));
        Vector3 tPos1Vec = rot * facePosVec;
        Vector3 tPos1InvVec = rot * invPosFaceVec;
        Vector3 tPos1 = rot * tPos0;

        faces[1].LookAt(faces[1].position + tPos1InvVec, tPos1Vec);
        faces[1].localPosition = scale * tPos1;

        // Normal side 2
        Vector3 tPos2Vec = rot * tPos1Vec;
        Vector3 tPos2InvVec = rot * tPos1InvVec;
        Vector3 tPos2 = rot * tPos1;

        faces[2].LookAt(faces[2].position + tPos2InvVec, tPos2Vec);
        faces[2].localPosition = scale * tPos2;

        // Restores the caller's rotation, which carries the finished faces with it.
        transform.rotation = originalRot;
    }

    /// <summary>
    /// Builds the per-cup texture and material. The shared camera and quad are created if missing.
    /// The four cropped level images, four event icons, overlay and albedo are composited into one
    /// render target, which is read back into a mipmapped Texture2D.
    /// </summary>
    void CreateCupTextureAndMat()
    {
        CareerDefinition careerDef = CareerDefinition.Instance;
        // Bronze textures are used for every cup.
        CareerDefinition.GizmoFaceTextures gizmoTextures = careerDef.bronzeTextures;

        CreateRenderBufferCam();
        GenerateQuadMesh();

        int textureWidth = 1024;
        int textureHeight = 1024;

        Texture overlayTex = careerDef.cupGizmoOverlayTex;
        Texture baseTex = gizmoTextures.albedoOverlay;

        // Entries may be null when a track has no info, and the compositing material still
        // receives them.
        List<RenderTexture> tex2DList = PrepareCroppedLevelTextures(650, 650);
        List<Texture2D> eventTypeIcons = new List<Texture2D>(4);

        for (int i = 0; i < 4; ++i)
        {
            var raceType = cup.Events[i].eventType;
            Texture2D tex;
            // Odd faces get the upright icon and even faces the upside-down one. The event type's
            // integer value indexes the icon arrays.
            if (i % 2 == 1)
            {
                tex = careerDef.eventTypeIcons[(int)raceType];
            }
            else
            {
                tex = careerDef.eventTypeIconsUpsideDown[(int)raceType];
            }
            eventTypeIcons.Add(tex);
        }


        // Temporary target for the composite. It is released at the end of this method after being
        // copied into texture.
        RenderTexture transformationTarget = RenderTexture.GetTemporary(textureWidth, textureHeight);
        faceCompositionMat.SetTexture("_OverlayTex", overlayTex);
        faceCompositionMat.SetTexture("_AlbedoTex", baseTex);
        faceCompositionMat.SetTexture("_Level0Tex", tex2DList[0]);
        faceCompositionMat.SetTexture("_Level1Tex", tex2DList[1]);
        faceCompositionMat.SetTexture("_Level2Tex", tex2DList[2]);
        faceCompositionMat.SetTexture("_Level3Tex", tex2DList[3]);
        faceCompositionMat.SetTexture("_EventType0Tex", eventTypeIcons[0]);
        faceCompositionMat.SetTexture("_EventType1Tex", eventTypeIcons[1]);
        faceCompositionMat.SetTexture("_EventType2Tex", eventTypeIcons[2]);
        faceCompositionMat.SetTexture("_EventType3Tex", eventTypeIcons[3]);
        faceCompositionMat.SetVector("_EventTypeMinMaxPos", new Vector4(minIconPos.x, minIconPos.y, maxIconPos.x, maxIconPos.y));

        RenderFullTexture(transformationTarget, faceCompositionMat);

        // Create progress img
        texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, true);
        texture.anisoLevel = 4;

        ExtractTextureFromRenderTarget(transformationTarget, texture, textureWidth, textureHeight);

        // Create mat
        mat = new Material(gizmoTextures.defaultMat);
        mat.name = name + " Material";
        mat.SetTexture("_BaseMap", texture);


        // Detaches the camera from the temporary target before releasing it.
        renderCam.targetTexture = null;
        RenderTexture.ReleaseTemporary(transformationTarget);

        for (int i = 0; i < 4; ++i)
        {
            // Null entries come from tracks without info and have nothing to release.
            if (tex2DList[i] != null)
            {
                RenderTexture.ReleaseTemporary(tex2DList[i]);
            }
            tex2DList[i] = null;
        }
    }

    /// <summary>
    /// Returns exactly four entries, in event order. Each entry is a temporary render texture
    /// holding a centred crop of that event's track image, or null when there is no LevelManager or
    /// no track info. The caller must release the non-null entries.
    /// </summary>
    List<RenderTexture> PrepareCroppedLevelTextures(int width, int height)
    {
        List<RenderTexture> outRTList = new List<RenderTexture>();
        LevelManager lm = LevelManager.Instance;

        for (int i = 0; i < 4; ++i)
        {
            string levelName = cup.Events[i].levelName;
            TrackInfo info = lm != null ? lm.GetTrackInfo(levelName) : null;

            if (info != null)
            {
                // Centred crop in UV space. For a 1300-pixel-wide image and width 650, the ratio
                // is 0.5, so minX = 0.25 and maxX = 0.75. An image smaller than the target gives a
                // ratio above 1, minX clamps to 0, and the whole image is stretched.
                float widthRatio = width / (float)info.image.width;
                float heightRatio = height / (float)info.image.height;
                float minX = Mathf.Max(0f, 0.5f * (1f - widthRatio));
                float maxX = 1f - minX;
                float minY = Mathf.Max(0f, 0.5f * (1f - heightRatio));
                float maxY = 1f - minY;
                RenderTexture renderTex = RenderTexture.GetTemporary(width, height);

                cropTextureMat.mainTexture = info.image;
                cropTextureMat.SetVector("_MinPos", new Vector4(minX, minY));
                cropTextureMat.SetVector("_MaxPos", new Vector4(maxX, maxY));

                RenderFullTexture(renderTex, cropTextureMat);
                outRTList.Add(renderTex);
            }
            else
            {
                outRTList.Add(null);
            }
        }

        return outRTList;
    }

    void CreateRenderBufferCam()
    {
        bool createRenderCam = renderCam == null;
        if (createRenderCam)
        {
            GameObject camGO = new GameObject("Cup Gizmo Temp Camera");
            camGO.hideFlags = HideFlags.HideAndDontSave;
            camGO.transform.position = new Vector3(0f, 0f, 0f);
            camGO.transform.rotation = Quaternion.identity;
            camGO.transform.localScale = new Vector3(1f, 1f, 1f);
            // Kept inactive so it draws only when Render is called explicitly.
            camGO.SetActive(false);

            renderCam = camGO.AddComponent<Camera>();
            renderCam.depth = 0f;
            renderCam.orthographic = true;
            // An orthographic size of 0.5 with a square target spans -0.5 to 0.5 on both axes,
            // exactly the unit quad from GenerateQuadMesh.
            renderCam.orthographicSize = 0.5f;
            renderCam.renderingPath = RenderingPath.Forward;
            // Culls every layer, so the camera draws nothing from the scene and only replays the
            // attached command buffer.
            renderCam.cullingMask = 0;
            renderCam.nearClipPlane = -100f;
            renderCam.farClipPlane = 100f;
            renderCam.clearFlags = CameraClearFlags.SolidColor;
            renderCam.backgroundColor = new Color(0, 0, 0, 1);
            renderCam.useOcclusionCulling = false;
        }

        // Runs on every call, even when the camera already exists, giving each instance its own
        // buffer and material copies.
        cmdBuffer = new UnityEngine.Rendering.CommandBuffer();
        faceCompositionMat = new Material(faceCompositingShader);
        cropTextureMat = new Material(cropTextureShader);
    }

    /// <summary>
    /// Unit quad shared by all instances. Its UVs run 0–1 so a full-screen draw maps the whole
    /// source texture.
    /// </summary>
    static void GenerateQuadMesh()
    {
        if (quadMesh != null)
        {
            return;
        }
        quadVerts = new Vector3[4];
        quadUVs = new Vector2[4];

        quadVerts[0] = new Vector3(-0.5f, 0.5f, 0f);
        quadVerts[1] = new Vector3(0.5f, 0.5f, 0f);
        quadVerts[2] = new Vector3(0.5f, -0.5f, 0f);
        quadVerts[3] = new Vector3(-0.5f, -0.5f, 0f);

        quadUVs[0] = new Vector2(0f, 1f);
        quadUVs[1] = new Vector2(1f, 1f);
        quadUVs[2] = new Vector2(1f, 0f);
        quadUVs[3] = new Vector2(0f, 0f);

        quadIndices = new int[] { 0, 1, 2, 0, 2, 3 };

        quadMesh = new Mesh();
        quadMesh.name = "Cup Gizmo Face Gen Quad";
        quadMesh.hideFlags = HideFlags.HideAndDontSave;
        quadMesh.vertices = quadVerts;
        quadMesh.uv = quadUVs;
        quadMesh.triangles = quadIndices;
    }

    /// <summary>
    /// Draws mat over the whole of renderTarget in one synchronous Render. Because the camera is
    /// shared, all of its buffers are removed before this one is attached, so only the current draw
    /// runs.
    /// </summary>
    void RenderFullTexture(RenderTexture renderTarget, Material mat)
    {
        cmdBuffer.Clear();
        cmdBuffer.ClearRenderTarget(true, true, new Color(0, 0, 0));
        cmdBuffer.DrawMesh(quadMesh, Matrix4x4.identity, mat);
        renderCam.RemoveAllCommandBuffers();
        renderCam.AddCommandBuffer(CameraEvent.AfterEverything, cmdBuffer);
        renderCam.targetTexture = renderTarget;
        renderCam.Render();
    }

    /// <summary>
    /// ReadPixels copies from RenderTexture.active, so the target is made active briefly and the
    /// previous active texture is restored afterward. Apply uploads the pixels and rebuilds
    /// mipmaps.
    /// </summary>
    void ExtractTextureFromRenderTarget(RenderTexture renderTarget, Texture2D texture, int width, int height)
    {
        RenderTexture activeTexture = RenderTexture.active;
        RenderTexture.active = renderTarget;
        texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        texture.Apply();
        RenderTexture.active = activeTexture;
    }

    /// <summary>
    /// Restarts the selected cycle from Idle with no beats counted. Calling it again while already
    /// selected does nothing, so the running cycle is not reset.
    /// </summary>
    public void SelectGizmo()
    {
        if (state == State.IdleSelected)
        {
            return;
        }
        state = State.IdleSelected;
        timer = 0f;
        idleSelSubstate = IdleSelectedSubstate.Idle;
        substateIterCount = 0;
        substateTimer = 0;
    }

    /// <summary>
    /// Returns to the shelf, where UpdateIdleOnShelf eases the pose back over
    /// timeToReturnToDefaultPosInIdleState.
    /// </summary>
    public void UnselectGizmo()
    {
        if (state == State.IdleOnShelf)
        {
            return;
        }
        state = State.IdleOnShelf;
        timer = 0f;
        idleSelSubstate = IdleSelectedSubstate.Idle;
        substateIterCount = 0;
        substateTimer = 0;
    }

    /// <summary>
    /// Ignored while opening or open. Otherwise it snaps to the closed pose and lets the next
    /// Update start Opening.
    /// </summary>
    public void AppearOnTable()
    {
        if (state == State.Opening || state == State.Open)
        {
            return;
        }
        state = State.AppearingOnTable;
        timer = 0f;
        substateTimer = 0f;
        openingSubstate = OpeningSubstate.GoingToDropPoint;
        ForceGizmoToDefault();
    }

    public void CloseGizmo()
    {
        CloseGizmo(true);
    }
    public void CloseGizmo(bool resetToDefaultPos)
    {
        // The flag is stored even when the call is ignored below.
        resetGizmoToDefaultPosWhenClosing = resetToDefaultPos;

        if (state == State.Closing)
        {
            return;
        }
        // Only a fully open gizmo can start closing. Calls during Opening or in idle states leave
        // the state unchanged.
        if (state != State.Open)
        {
            return;
        }
        state = State.Closing;
        timer = 0f;
        substateTimer = 0f;
        openingSubstate = OpeningSubstate.GoingToDropPoint;
        dropVFXPlayed = new bool[4];
    }

    /// <summary>
    /// Eases from wherever the pose is toward the defaults, then snaps once time runs out.
    /// </summary>
    void UpdateIdleOnShelf()
    {
        if (timer <= timeToReturnToDefaultPosInIdleState)
        {
            // Lerp transform properties towards defaults
            float t = Mathf.Clamp01(timer / timeToReturnToDefaultPosInIdleState);
            // Each frame blends from the current value, not the start value, so the pose converges
            // faster than t alone suggests. It reaches the defaults when t reaches 1.
            transform.localRotation = Quaternion.SlerpUnclamped(transform.localRotation, defaultRot, t);
            for (int i = 0; i < 4; ++i)
            {
                faces[i].localPosition = Vector3.Lerp(faces[i].localPosition, facesDefaultPos[i], t);
                faces[i].localRotation = Quaternion.Lerp(faces[i].localRotation, facesDefaultRot[i], t);
            }
        }
        else
        {
            // Set properties to defaults
            ForceGizmoToDefault();
        }
    }

    void UpdateIdleSelected(float dt)
    {
        substateTimer += dt;
        switch (idleSelSubstate)
        {
            case IdleSelectedSubstate.Idle:
                UpdateIdleSelSubstateIdle();
                break;
            case IdleSelectedSubstate.Beat:
                UpdateIdleSelSubstateBeat();
                break;
            case IdleSelectedSubstate.Spinning:
                UpdateIdleSelSubstateSpinning();
                break;
        }
    }

    /// <summary>
    /// Lasts one frame: it snaps to the closed pose, resets the drop flags and enters Opening with
    /// timer at 0, which is what UpdateOpeningGoingToDropPoint measures from.
    /// </summary>
    void UpdateAppearingOnTable()
    {
        ForceGizmoToDefault();
        state = State.Opening;
        timer = 0f;
        dropVFXPlayed = new bool[4];
    }

    /// <summary>
    /// Drives the two opening substates and switches to Open once every face has landed.
    /// substateTimer restarts at each substate change, while the timer keeps running through
    /// GoingToDropPoint.
    /// </summary>
    void UpdateOpening(float dt)
    {
        bool openStateTransition = false;
        substateTimer += dt;
        switch (openingSubstate)
        {
            case OpeningSubstate.GoingToDropPoint:
                bool finishedToDropPoint = UpdateOpeningGoingToDropPoint();
                if (finishedToDropPoint)
                {
                    openingSubstate = OpeningSubstate.Dropping;
                    substateTimer = 0f;
                }
                break;
            case OpeningSubstate.Dropping:
                openStateTransition = UpdateOpeningDropping();
                break;
        }

        if (openStateTransition)
        {
            state = State.Open;
            timer = 0f;
            openingSubstate = OpeningSubstate.GoingToDropPoint;
            dropVFXPlayed = new bool[4];
            substateTimer = 0f;
        }
    }

    /// <summary>
    /// Open holds the last pose set by UpdateOpeningDropping.
    /// </summary>
    void UpdateOpen()
    {
    }

    /// <summary>
    /// Moves each face from its open position through the raised midpoint back to its default pose.
    /// Starts are staggered by openingOffset and each face's duration comes from closingDurations.
    /// Closing finishes only when all four faces have t ≥ 1.
    /// </summary>
    void UpdateClosing()
    {
        bool closedStateTransition = true;
        for (int i = 0; i < faces.Length; ++i)
        {
            float offsetStart = openingOffset[i];

            // With the defaults, face 3 starts at 0.45 s and lasts 0.8 s, so it finishes last at
            // 1.25 s.
            float t = Mathf.Clamp01((timer - offsetStart) / closingDurations[i]);

            // Halfway between the default and open positions, lifted by midPosOffsets. Face 1 is
            // raised by 1 × scale, for example.
            Vector3 positionMidPoint = Vector3.Lerp(facesDefaultPos[i], scale * openPositions[i], 0.5f) + scale * midPosOffsets[i];

            Vector3 pos;
            Quaternion q;
            if (t < 0.5f)
            {
                float finalT = Shared.Maths.BasicInterpolation.Interpolate(openingInterpType, 2f * t);
                pos = Vector3.Lerp(scale * openPositions[i], positionMidPoint, finalT);
                q = Quaternion.Slerp(Quaternion.Euler(openEulerAngles[i]), Quaternion.Euler(midPosEulerAngles[i]), finalT);
            }
            else
            {
                float finalT = Shared.Maths.BasicInterpolation.Interpolate(openingInterpType, 2f * (t - 0.5f));
                pos = Vector3.Lerp(positionMidPoint, facesDefaultPos[i], finalT);
                q = Quaternion.Slerp(Quaternion.Euler(midPosEulerAngles[i]), facesDefaultRot[i], finalT);
            }


            faces[i].localPosition = pos;
            faces[i].localRotation = q;
            // Stays true only if every face has finished.
            closedStateTransition = closedStateTransition && (t >= 1f);
        }

        if (closedStateTransition)
        {
            if (resetGizmoToDefaultPosWhenClosing)
            {
                // Runs only when the latest CloseGizmo call asked for a reset. It requires a
                // tracked MenuBackground.
                Shared.ObjectTracker.GetObject<MenuBackground>().ResetGizmoPositionToInitial(index);
            }
            state = State.IdleOnShelf;
            timer = 0f;
        }
     }

    /// <summary>
    /// Puts the root rotation and all four faces back to the pose captured in Init.
    /// </summary>
    void ForceGizmoToDefault()
    {
        // Retrieve Transforms to defaults
        transform.localRotation = defaultRot;
        for (int i = 0; i < 4; ++i)
        {
            faces[i].localPosition = facesDefaultPos[i];
            faces[i].localRotation = facesDefaultRot[i];
        }
    }

    /// <summary>
    /// Holds the closed pose for idleSelTimeIdleToMove seconds, then starts a beat. After two beats
    /// it starts a spin and resets the count.
    /// </summary>
    void UpdateIdleSelSubstateIdle()
    {
        ForceGizmoToDefault();

        if (substateTimer >= idleSelTimeIdleToMove)
        {
            // With idleSelTimeIdleToMove = 0.5, the sequence is idle 0.5 s, beat, idle 0.5 s,
            // beat, idle 0.5 s, spin, and then it repeats.
            if (substateIterCount < 2)
            {
                idleSelSubstate = IdleSelectedSubstate.Beat;
                substateTimer = 0f;
                ++substateIterCount;
            }
            else
            {
                idleSelSubstate = IdleSelectedSubstate.Spinning;
                substateTimer = 0f;
                substateIterCount = 0;
            }
        }
    }

    /// <summary>
    /// Pulses the faces by the curve, then goes back to Idle once idleSelbeatDuration has passed.
    /// </summary>
    void UpdateIdleSelSubstateBeat()
    {
        float t = Mathf.Clamp01(substateTimer / idleSelbeatDuration);

        float heightOffset = idleSelBeatAnimCurve.Evaluate(t);

        // Face 0 moves down as the curve rises. At the peak of 1.1 with scale 10, it drops by 0.25
        // × 10 × 0.1 = 0.25 units.
        faces[0].localPosition = facesDefaultPos[0] - new Vector3(0f, 0.25f * scale * (heightOffset - 1f), 0f);
        for (int i = 1; i < faces.Length; ++i)
        {
            // Faces 1–3 are scaled away from the root origin. At 1.1 they sit 10% farther out.
            faces[i].localPosition = heightOffset * facesDefaultPos[i];
        }

        if (substateTimer >= idleSelbeatDuration)
        {
            idleSelSubstate = IdleSelectedSubstate.Idle;
            substateTimer = 0f;
        }
    }

    /// <summary>
    /// Sets the root's local rotation to a Y turn that goes from 0 to 360° along the eased curve.
    /// The following Idle substate restores defaultRot.
    /// </summary>
    void UpdateIdleSelSubstateSpinning()
    {
        float t = Mathf.Clamp01(substateTimer / idleSelSpinningDuration);

        float heightOffset = BasicInterpolation.Interpolate(idleSelSpinningInterpType, t);
        Quaternion q = Quaternion.Euler(new Vector3(0f, heightOffset * 360f, 0f));
        transform.localRotation = q;

        if (substateTimer >= idleSelSpinningDuration)
        {
            idleSelSubstate = IdleSelectedSubstate.Idle;
            substateTimer = 0f;
        }
    }

    /// <summary>
    /// Moves each face from its default pose to its midpoint during the first half of its t, then
    /// to its open position raised by heightToDrop during the second half. Returns true once all
    /// faces have t ≥ 1, which with the defaults is at 1.25 s.
    /// </summary>
    bool UpdateOpeningGoingToDropPoint()
    {
        bool finishedState = true;
        for (int i = 0; i < faces.Length; ++i)
        {
            Vector3 pos;
            Quaternion q;

            float offsetStart = openingOffset[i];

            // Example for face 1, with offset 0.15 and duration 1: at timer 0.65, t = 0.5 and the
            // face changes halves.
            float t = Mathf.Clamp01((timer - offsetStart) / openingDurations[i]);

            Vector3 positionMidPoint = Vector3.Lerp(facesDefaultPos[i], scale * openPositions[i], 0.5f) + scale * midPosOffsets[i];

            if (t < 0.5f)
            {
                float finalT = Shared.Maths.BasicInterpolation.Interpolate(openingInterpType, 2f * t);
                pos = Vector3.Lerp(facesDefaultPos[i], positionMidPoint, finalT);
                q = Quaternion.Slerp(facesDefaultRot[i], Quaternion.Euler(midPosEulerAngles[i]), finalT);
            }
            else
            {
                float finalT = Shared.Maths.BasicInterpolation.Interpolate(openingInterpType, 2f * (t - 0.5f));
                // Ends above the table spot, so the Dropping substate can lower the face from
                // here.
                Vector3 finalPos = scale * openPositions[i] + new Vector3(0f, scale * heightToDrop, 0f);
                pos = Vector3.Lerp(positionMidPoint, finalPos, finalT);
                // The second half blends Euler angles component by component rather than slerping,
                // so the face turns through the listed angles.
                q = Quaternion.Euler(Vector3.Lerp(midPosEulerAngles[i], openEulerAngles[i], finalT));
            }


            faces[i].localPosition = pos;
            faces[i].localRotation = q;
            finishedState = finishedState && (t >= 1f);
        }

        return finishedState;
    }

    /// <summary>
    /// Lowers each face from heightToDrop to its open position over timeDropping, after its
    /// dropTimeOffsets delay. When each face lands, one pooled effect is played at it. Returns true
    /// when all faces have landed, which with the defaults is at 0.25 s.
    /// </summary>
    bool UpdateOpeningDropping()
    {
        bool finishedState = true;
        for (int i = 0; i < faces.Length; ++i)
        {
            float offsetStart = dropTimeOffsets[i];

            // Measured from substateTimer, which restarted when this substate began.
            float t = Mathf.Clamp01((substateTimer - offsetStart) / timeDropping);
            float finalT = Shared.Maths.BasicInterpolation.Interpolate(finalDropInterpType, t);

            Quaternion q = Quaternion.Euler(openEulerAngles[i]);
            // EaseOutBack is the default here, so finalT can pass 1 and briefly sink the face
            // below its table height.
            float heightMod = scale * Mathf.Lerp(heightToDrop, 0f, finalT);
            Vector3 pos = scale * openPositions[i] + new Vector3(0f, heightMod, 0f);

            faces[i].localPosition = pos;
            faces[i].localRotation = q;

            // Plays once per face, at its landing position, with only the face's world yaw so the
            // effect stays upright.
            if (t >= 1f && !dropVFXPlayed[i])
            {
                float rotY = faces[i].eulerAngles.y;
                // POP VFX
                GameObject vfx = dropVFXPool.Pop();
                vfx.transform.position = faces[i].transform.position;
                vfx.transform.eulerAngles = new Vector3(0f, rotY, 0f);
                var particleSystems = vfx.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    ps.Play();
                }

                dropVFXPlayed[i] = true;
            }

            // Opening completes only when the last face, with the longest delay, has landed.
            finishedState = finishedState && (t >= 1f);
        }

        return finishedState;
    }
}
