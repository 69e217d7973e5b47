/*
 * Renders a name string into three textures (albedo, metallic, normal) and assigns them to this
 * object's own copy of its material. PrintNameInBaseTexture measures the glyphs, fits them into
 * the safe area and builds a text mesh. A hidden orthographic camera draws that mesh through a
 * command buffer into a black base texture. Each output texture is then made by drawing a
 * full-screen quad with a shader that reads the base texture. Glyph measurement can fail, so
 * Update retries the last name every frame until it succeeds.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class CarBaseNameGenerator : MonoBehaviour {
	// ===========================================================================
	//
	//		VARIABLES
	//
	// ===========================================================================
	[Header("Font Info")]
	public Font font;
	/// <summary>
	/// Font size in pixels, used both to request glyphs and to read their metrics.
	/// </summary>
	public int size = 80;
	public FontStyle style;
	public bool forceUppercase = true;

	[Header("Texture Info")]
	public int width = 512;
	public int height = 128;
	/// <summary>
	/// The text is scaled down uniformly until its total advance fits in safeWidth and its tallest
	/// glyph fits in safeHeight; it is never scaled up.
	/// </summary>
	public int safeWidth = 460;
	public int safeHeight = 100;

	[Header("Default Textures")]
	public Texture2D defaultAlbedo;
	public Texture2D defaultMetallic;
	public Texture2D defaultNormal;

	[Header("Text colors")]
	public Color albedoBgCol = new Color(0.7f, 0.7f, 0.7f);
	public Color albedoTextCol = new Color(0.4f, 0.4f, 0.4f);

	public Color metallicBgCol = new Color(0.9f, 0.9f, 0.9f, 0.5f);
	public Color metallicTextCol = new Color(0.9f, 0.9f, 0.9f, 0.5f);

	[Header("Shaders")]
	public Shader changeColorsShader;
	public Shader genNormalShader;
	public Shader blurPixelShader;
	public Shader processNormalShader;

	private MeshRenderer meshRenderer;
	/// <summary>
	/// Per-instance copy of the renderer's shared material, so the generated textures affect only
	/// this renderer.
	/// </summary>
	private Material mat;

	private bool initialized = false;
	private Camera renderCam;
	/// <summary>
	/// One buffer is reused by every render pass; each pass clears and refills it before rendering.
	/// </summary>
	private CommandBuffer cmdBuffer;
	private Material genAlbedoMat;
	private Material genMetallicMat;
	private Material genNormalMat;
	private Material blurPixelMat;
	private Material processNormalMat;

	/// <summary>
	/// Black background with the glyphs drawn by the font material; the albedo, metallic and normal
	/// passes all read it.
	/// </summary>
	private Texture2D baseTexture;
	private Texture2D albedo;
	private Texture2D metallic;
	private Texture2D normal;

	private Mesh textMesh;
	private Vector3[] textVerts;
	private Vector2[] textUVs;
	private int[] textIndices;

	private Mesh quadMesh;
	private Vector3[] quadVerts;
	private Vector2[] quadUVs;
	private int[] quadIndices;

	/// <summary>
	/// Last requested name, already uppercased if forceUppercase is on, kept so Update can retry
	/// it.
	/// </summary>
	private string plaqueName = "";

	/// <summary>
	/// False after a name had a character the font could not supply; while false, Update retries
	/// every frame.
	/// </summary>
	private bool successfullyPrintedName = true;

	// ===========================================================================
	//
	//		UNITY FUNCTIONS
	//
	// ===========================================================================
	// Use this for initialization
	void Start () {
		Init();
	}

	private void OnDestroy() {
		if (renderCam != null) {
			Destroy(renderCam);
		}
		renderCam = null;
		initialized = false;
	}
	// Update is called once per frame
	void Update () {
		// Retries the stored name, e.g. once the font has the missing glyphs, until a call gets
		// through the measuring loop.
		if (!successfullyPrintedName) {
			PrintNameInBaseTexture(plaqueName);
		}
	}

	private void Init() {
		// Guards against running twice, since RenderBaseTextToTarget also calls Init when
		// PrintNameInBaseTexture runs before Start.
		if (initialized) {
			return;
		}
		meshRenderer = GetComponent<MeshRenderer>();
		mat = new Material(meshRenderer.sharedMaterial);
		meshRenderer.material = mat;

		GenerateQuadMesh();

		GameObject textCamera = new GameObject("Text Temp Camera");
		textCamera.hideFlags = HideFlags.HideAndDontSave;
		textCamera.transform.position = new Vector3(0.0f, 0.0f, 0.0f);
		textCamera.transform.rotation = Quaternion.identity;
		textCamera.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
		textCamera.SetActive(false);
		renderCam = textCamera.AddComponent<Camera>();
		renderCam.depth = 0.0f;
		renderCam.orthographic = true;
		// With height 128 the camera sees y from -64 to 64, and with a 512x128 target it sees x
		// from -256 to 256, so one world unit is one pixel and the quad fills the view exactly.
		renderCam.orthographicSize = 0.5f * height;
		renderCam.renderingPath = RenderingPath.Forward;
		// A culling mask of 0 draws no scene objects; only the command buffer added at
		// AfterEverything puts anything in the target.
		renderCam.cullingMask = 0;
		// The near plane is negative so meshes at z = 0, where the camera itself sits, are still
		// inside the clip range.
		renderCam.nearClipPlane = -100.0f;
		renderCam.farClipPlane = 100.0f;
		renderCam.clearFlags = CameraClearFlags.SolidColor;
		renderCam.backgroundColor = new Color(0.0f, 0.0f, 0.0f, 1.0f);
		renderCam.useOcclusionCulling = false;

		cmdBuffer = new CommandBuffer();
		
		genAlbedoMat = new Material(changeColorsShader);
		genMetallicMat = new Material(changeColorsShader);
		genNormalMat = new Material(genNormalShader);
		blurPixelMat = new Material(blurPixelShader);
		processNormalMat = new Material(processNormalShader);

		initialized = true;
	}

	// ===========================================================================
	//
	//		PUBLIC FUNCTIONS
	//
	// ===========================================================================
	public void PrintNameInBaseTexture(string name) {
		if (forceUppercase) {
			name = name.ToUpper();
		}
		// Set before the loop so a single missing glyph turns it off and stops this call.
		successfullyPrintedName = true;
		plaqueName = name;
		int strLen = name.Length;
		// Glyphs must be requested into the font atlas before their info and UVs can be read.
		font.RequestCharactersInTexture(name, size, style);

		int cumulativeWidth = 0;
		int maxHeight = 0;
		int[] cumulativeWidths = new int[strLen];
		// The running advance is summed across all characters; maxHeight keeps the tallest glyph,
		// which drives vertical fitting.
		for (int i = 0; i < strLen; i++) {
			cumulativeWidths[i] = cumulativeWidth;
			char currChar = name[i];
			CharacterInfo info;
			font.GetCharacterInfo(currChar, out info, size, style);
			if (font.GetCharacterInfo(currChar, out info, size, style)) {
				cumulativeWidth += info.advance;
				maxHeight = Mathf.Max(maxHeight, info.glyphHeight);
			} else {
				successfullyPrintedName = false;
			}
		}
		// Returns before any mesh or texture is touched, so the previous textures stay on the
		// material.
		if (!successfullyPrintedName) {
			Logger.LogWarningFormat(LogChannels.Menus, "Unable to get character info for some characters when generating this car's name: [{0}] (with font {1})", name, font.name);
			return;
		}
		float scale = 1.0f;
		// Example: advance 920 and height 60 with safe 460x100 gives min(0.5, 1.67) = 0.5. An
		// empty name gives 0 and 0, so it keeps scale 1 and yields a mesh with no glyphs.
		if (cumulativeWidth > safeWidth || maxHeight > safeHeight) {
			scale = Mathf.Min(((float)safeWidth) / ((float)cumulativeWidth), ((float)safeHeight) / ((float)maxHeight));
		}
		Vector2 stringSize = new Vector2(scale * cumulativeWidth, scale * maxHeight);
		// With the 0.5 example the string is 460x30, so the pen starts at (-230, -15) and the run
		// is centred on the origin, where the camera looks.
		Vector2 offset = -0.5f * stringSize;

		GenerateTextMesh(plaqueName, scale, offset);

		//Generate the base texture
		GenerateBaseTexture();

		//Generate the albedo, metallic, and normal textures
		GenerateAlbedoTexture();
		GenerateMetallicTexture();
		GenerateNormalTexture();
		
		// mat is set by then even without Start, because the base pass called Init.
		mat.SetTexture("_MainTex", albedo);
		mat.SetTexture("_MetallicGlossMap", metallic);
		mat.SetTexture("_BumpMap", normal);
	}

	// ===========================================================================
	//
	//		PRIVATE FUNCTIONS
	//
	// ===========================================================================
	void GenerateBaseTexture() {
		// Temporary linear 32-bit target with a 16-bit depth buffer, released at the end of this
		// method.
		RenderTexture renderTarget = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
		RenderBaseTextToTarget(renderTarget);
		// Output textures are created once and then rewritten in place by later calls.
		if (baseTexture == null) {
			baseTexture = new Texture2D(width, height, TextureFormat.ARGB32, false);
			baseTexture.name = "Vehicle Name Base Texture";
			baseTexture.hideFlags = HideFlags.HideAndDontSave;
		}
		ExtractTextureFromRenderTarget(renderTarget, baseTexture);
		// The camera drops the target before it goes back to the temporary pool.
		renderCam.targetTexture = null;
		RenderTexture.ReleaseTemporary(renderTarget);
	}
	void GenerateAlbedoTexture() {
		if (albedo == null) {
			albedo = new Texture2D(width, height, TextureFormat.ARGB32, false);
			albedo.name = "Vehicle Name Albedo";
			albedo.hideFlags = HideFlags.HideAndDontSave;
		}
		genAlbedoMat.SetTexture("_MainTex", baseTexture);
		// The background colour goes into _BlackCol, matching the black that the base pass clears
		// to.
		genAlbedoMat.SetColor("_BlackCol", albedoBgCol);
		genAlbedoMat.SetColor("_WhiteCol", albedoTextCol);
		RenderTexture renderTarget = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
		RenderFullTexture(renderTarget, genAlbedoMat);
		ExtractTextureFromRenderTarget(renderTarget, albedo);
		renderCam.targetTexture = null;
		RenderTexture.ReleaseTemporary(renderTarget);
	}
	void GenerateMetallicTexture() {
		if (metallic == null) {
			metallic = new Texture2D(width, height, TextureFormat.ARGB32, false);
			metallic.name = "Vehicle Name Metallic";
			metallic.hideFlags = HideFlags.HideAndDontSave;
		}
		genMetallicMat.SetTexture("_MainTex", baseTexture);
		genMetallicMat.SetColor("_BlackCol", metallicBgCol);
		genMetallicMat.SetColor("_WhiteCol", metallicTextCol);
		RenderTexture renderTarget = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
		RenderFullTexture(renderTarget, genMetallicMat);
		ExtractTextureFromRenderTarget(renderTarget, metallic);
		renderCam.targetTexture = null;
		RenderTexture.ReleaseTemporary(renderTarget);
	}
	void GenerateNormalTexture() {
		if (normal == null) {
			normal = new Texture2D(width, height, TextureFormat.ARGB32, false);
			normal.name = "Vehicle Name Normal";
			normal.hideFlags = HideFlags.HideAndDontSave;
		}
		RenderTexture renderTarget = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
		RenderTexture renderTarget2 = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
		// The last target of the chain is sRGB, unlike the two intermediate linear ones.
		RenderTexture renderTarget3 = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

		genNormalMat.SetTexture("_MainTex", baseTexture);
		RenderFullTexture(renderTarget, genNormalMat);

		blurPixelMat.SetTexture("_MainTex", renderTarget);
		RenderFullTexture(renderTarget2, blurPixelMat);

		processNormalMat.SetTexture("_MainTex", renderTarget2);
		// The processing pass also gets defaultNormal as _OrigNormal, next to the blurred result.
		processNormalMat.SetTexture("_OrigNormal", defaultNormal);
		RenderFullTexture(renderTarget3, processNormalMat);

		ExtractTextureFromRenderTarget(renderTarget3, normal);
		renderCam.targetTexture = null;
		RenderTexture.ReleaseTemporary(renderTarget);
		RenderTexture.ReleaseTemporary(renderTarget2);
		RenderTexture.ReleaseTemporary(renderTarget3);
	}
	void ExtractTextureFromRenderTarget(RenderTexture renderTarget, Texture2D texture) {
		// ReadPixels copies from whatever RenderTexture is active, so the target is made active
		// and the caller's active texture is restored afterwards.
		RenderTexture savedActive = RenderTexture.active;
		RenderTexture.active = renderTarget;
		// Apply uploads the pixels read into the Texture2D so the material can sample them.
		texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
		texture.Apply();
		RenderTexture.active = savedActive;
	}
	void RenderBaseTextToTarget(RenderTexture renderTarget) {
		if (!initialized) {
			Init();
		}
		// The target is cleared to opaque black, then the text mesh is drawn at the identity
		// transform in the same pixel-sized units as the camera.
		cmdBuffer.Clear();
		cmdBuffer.ClearRenderTarget(true, true, new Color(0.0f, 0.0f, 0.0f));
		cmdBuffer.DrawMesh(textMesh, Matrix4x4.identity, font.material);
		// Only the freshly filled buffer stays attached, so earlier passes are not drawn again.
		renderCam.RemoveAllCommandBuffers();
		renderCam.AddCommandBuffer(CameraEvent.AfterEverything, cmdBuffer);
		renderCam.targetTexture = renderTarget;
		renderCam.Render();
	}
	/// <summary>
	/// Draws the full-screen quad with the given material into the target; that material reads its
	/// input through _MainTex.
	/// </summary>
	void RenderFullTexture(RenderTexture renderTarget, Material mat) {
		cmdBuffer.Clear();
		cmdBuffer.ClearRenderTarget(true, true, new Color(0.0f, 0.0f, 0.0f));
		cmdBuffer.DrawMesh(quadMesh, Matrix4x4.identity, mat);
		renderCam.RemoveAllCommandBuffers();
		renderCam.AddCommandBuffer(CameraEvent.AfterEverything, cmdBuffer);
		renderCam.targetTexture = renderTarget;
		renderCam.Render();
	}

	void GenerateQuadMesh() {
		quadVerts = new Vector3[4];
		quadUVs = new Vector2[4];
		// The corners match the camera's view exactly, so UV (0,0) to (1,1) maps onto the whole
		// target.
		quadVerts[0] = new Vector3(-0.5f * width, 0.5f * height);
		quadVerts[1] = new Vector3(0.5f * width, 0.5f * height);
		quadVerts[2] = new Vector3(0.5f * width, -0.5f * height);
		quadVerts[3] = new Vector3(-0.5f * width, -0.5f * height);

		quadUVs[0] = new Vector2(0.0f, 1.0f);
		quadUVs[1] = new Vector2(1.0f, 1.0f);
		quadUVs[2] = new Vector2(1.0f, 0.0f);
		quadUVs[3] = new Vector2(0.0f, 0.0f);

		quadIndices = new int[6] { 0, 1, 2, 0, 2, 3 };

		quadMesh = new Mesh();
		quadMesh.name = "Vehicle Name PostProQuad";
		quadMesh.hideFlags = HideFlags.HideAndDontSave;
		quadMesh.vertices = quadVerts;
		quadMesh.uv = quadUVs;
		quadMesh.triangles = quadIndices;
	}

	void GenerateTextMesh(string name, float scale, Vector2 offset) {
		int strLen = name.Length;
		// Each character gets its own quad: 4 vertices and 6 indices, e.g. "AB" has 8 vertices and
		// 12 indices.
		textVerts = new Vector3[4 * strLen];
		textUVs = new Vector2[4 * strLen];
		textIndices = new int[6 * strLen];

		Vector3 currOffset = new Vector3(offset.x, offset.y, 0.0f);
		for (int i = 0; i < strLen; i++) {
			CharacterInfo info;
			font.GetCharacterInfo(name[i], out info, size, style);
			// Glyph bounds are relative to the pen position and baseline and are scaled by the
			// same factor as the layout; the corners run top-left, top-right, bottom-right,
			// bottom-left.
			textVerts[4 * i] = currOffset + new Vector3(scale * info.minX, scale * info.maxY, 0);
			textVerts[4 * i + 1] = currOffset + new Vector3(scale * info.maxX, scale * info.maxY, 0);
			textVerts[4 * i + 2] = currOffset + new Vector3(scale * info.maxX, scale * info.minY, 0);
			textVerts[4 * i + 3] = currOffset + new Vector3(scale * info.minX, scale * info.minY, 0);

			textUVs[4 * i] = info.uvTopLeft;
			textUVs[4 * i + 1] = info.uvTopRight;
			textUVs[4 * i + 2] = info.uvBottomRight;
			textUVs[4 * i + 3] = info.uvBottomLeft;

			// Two triangles per quad, (0,1,2) and (0,2,3), offset by 4 per character, so the
			// second character uses 4,5,6,4,6,7.
			textIndices[6 * i] = 4 * i + 0;
			textIndices[6 * i + 1] = 4 * i + 1;
			textIndices[6 * i + 2] = 4 * i + 2;
			textIndices[6 * i + 3] = 4 * i + 0;
			textIndices[6 * i + 4] = 4 * i + 2;
			textIndices[6 * i + 5] = 4 * i + 3;

			// The pen moves by the scaled advance, the same advance summed when the width was
			// measured.
			currOffset += new Vector3(scale * info.advance, 0);
		}

		if (textMesh == null) {
			textMesh = new Mesh();
			textMesh.name = "Vehicle Name Text Mesh";
			textMesh.hideFlags = HideFlags.HideAndDontSave;
		}

		// Clearing first drops the old triangle list, which could point past a shorter new vertex
		// array.
		textMesh.Clear(false);
		textMesh.vertices = textVerts;
		textMesh.uv = textUVs;
		textMesh.triangles = textIndices;
	}
}
