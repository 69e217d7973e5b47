/*
 * Animates a slot machine through its materials: the machine light cycles a colour list with
 * fades, the background and prizes zone flip through emissive textures on timers, and three reels
 * run a state machine of showing results, accelerating, spinning and stopping. Init caches
 * material instances and shader property IDs and must run before DoUpdate, which an outside caller
 * drives each frame in place of Update. Every timer advances independently, and random or
 * configured start offsets keep separate machines out of step.
 */
using UnityEngine;

public class SlotMachineVisualController : MonoBehaviour
{
    public const int NumSlots = 3;

    public enum LightState
    {
        FadingIn, FullLight, FadingOut
    }
    public enum SlotState
    {
        ShowingResults, Accelerating, Spinning, GettingResults, Count
    }

    [Header("Renderers")]
    public Light slotMachineLight;
    public Renderer slotMachineRenderer;

    public Renderer backgroundRenderer;
    public Renderer prizesZoneRenderer;
    public Renderer[] slotRenderers;

    public readonly float[] GaussianBlurArray = new float[]
    {
        0.015625f,
        0.09375f,
        0.234375f,
        0.3125f,
        0.234375f,
        0.09375f,
        0.015625f
    };

    /// <summary>
    /// When true, Init starts each timer at a random point instead of the configured offsets below.
    /// </summary>
    public bool useRandomOffsets = true;
    public float glowColorFactor = 1f;
    public float darkColorFactor = 0.25f;

    public float timeLightFullColor = 1f;
    public float timeLightFadingOut = 1f;
    public float timeLightFadingIn = 1f;

    public float timeBetweenBgChanges = 0.25f;
    public float timeBetweenPrizesChanges = 0.5f;

    [Header("Offsets")]
    public int firstColorIndex = 0;
    public float machineLightsOffset = 0f;
    public float backgroundOffset = 0.1f;
    public float prizesZoneOffset = 0.2f;
    public float slotsOffset = 0.12f;


    private LightState lightState = LightState.FullLight;
    /// <summary>
    /// Full loop lengths of the texture flipbooks, set in Init.
    /// </summary>
    private float bgPeriod = 1f;
    private float prizesPeriod = 1f;

    [Header("Slots")]
    public int numItemsInTexture = 8;
    public float timeShowingResult = 2f;
    public float timeGlowingShowingResult = 0.25f;
    public int minItemsToSpinThrough = 64;
    public float spinningSpeed = 4f;
    public float accelDuration = 0.2f;
    public float timeBetweenSlots = 0.5f;
    /// <summary>
    /// StopSlot always leaves a reel at this offset plus a multiple of one over numItemsInTexture.
    /// </summary>
    public float defaultSlotOffset = 0.1f;

    [ColorUsage(true, true)]
    public Color defaultEmissionColor = new Color(1f, 1f, 1f);
    [ColorUsage(true, true)]
    public Color glowingEmissionColor = new Color(2f, 2f, 2f);

    [Header("Machine Lights")]
    public Color[] machineLightCols;
    [Header("Background")]
    public Texture2D[] emissiveBgTextures;
    [Header("Prizes Zone")]
    public Texture2D[] emissivePrizesTextures;

    private bool initialized = false;
    private Material machineMat;
    private Material bgMat;
    private Material prizesMat;
    private Material[] slotMats;


    private float lightTimer;
    private int lightColIndex;

    private float bgTimer;
    private float prizesTimer;

    private SlotState slotState;
    private float slotTimer;
    /// <summary>
    /// Per reel, seconds it must spin before stopping, picked when a result display ends.
    /// </summary>
    private float[] spinDuration = new float[NumSlots];
    private float[] timeSpinning = new float[NumSlots];
    /// <summary>
    /// Scroll position in texture lengths; StopSlot wraps it below one.
    /// </summary>
    private float[] slotTextureOffset = new float[NumSlots];
    /// <summary>
    /// Zero marks a stopped reel.
    /// </summary>
    private float[] slotsSpinningSpeed = new float[NumSlots];


    private int emissionColorHash = -1;
    private int emissionMapHash = -1;
    private int slotOffsetHash = -1;
    private int slotSpeedHash = -1;

    public bool Initialized => initialized;
    public Material MachineMat => machineMat;
    public Material BgMat => bgMat;
    public Material PrizesMat => prizesMat;
    public Material[] SlotMats => slotMats;

    void Start()
    {
        Init();
    }

    public void Init()
    {
        if (initialized)
        {
            return;
        }
        // Example: four background textures changed every 0.25 s loop every 1 s.
        bgPeriod = emissiveBgTextures.Length * timeBetweenBgChanges;
        prizesPeriod = emissivePrizesTextures.Length * timeBetweenPrizesChanges;

        emissionMapHash = Shader.PropertyToID("_EmissionMap");
        emissionColorHash = Shader.PropertyToID("_EmissionColor");
        slotOffsetHash = Shader.PropertyToID("_SlotOffset");
        slotSpeedHash = Shader.PropertyToID("_SlotSpeed");

        // Reading Renderer.material gives each renderer its own material instance, and these
        // instances are what SlotMachineVisualManager later hands to copies.
        machineMat = slotMachineRenderer.material;
        bgMat = backgroundRenderer.material;
        prizesMat = prizesZoneRenderer.material;
        slotMats = new Material[slotRenderers.Length];
        for (int i = 0; i < slotRenderers.Length; i++)
        {
            slotMats[i] = slotRenderers[i].material;

            // Reels start from whatever offset their materials already hold.
            slotTextureOffset[i] = slotMats[i].GetFloat(slotOffsetHash);
        }

        lightColIndex = firstColorIndex;
        lightTimer = machineLightsOffset;
        if (useRandomOffsets)
        {
            bgTimer = UnityEngine.Random.Range(0f, bgPeriod);
            prizesTimer = UnityEngine.Random.Range(0f, prizesPeriod);
            slotTimer = UnityEngine.Random.Range(0f, timeShowingResult);
        }
        else
        {
            bgTimer = backgroundOffset;
            prizesTimer = prizesZoneOffset;
            slotTimer = slotsOffset;
        }

        // Drawing once with zero delta puts the first light colour and textures on the materials
        // before the first DoUpdate.
        UpdateMachineLights(0f);
        UpdateBackground(0f);
        UpdatePrizesZone(0f);

        initialized = true;
    }

    /// <summary>
    /// Light, flipbooks and reels all advance by the same delta.
    /// </summary>
    public void DoUpdate(float dt)
    {
        UpdateMachineLights(dt);
        UpdateBackground(dt);
        UpdatePrizesZone(dt);
        UpdateSlots(dt);
    }

    private void UpdateMachineLights(float dt)
    {
        lightTimer += dt;
        switch (lightState)
        {
            case LightState.FullLight:
                UpdateLightFull();
                return;

            case LightState.FadingOut:
                UpdateLightFadingOut();
                return;

            case LightState.FadingIn:
                UpdateLightFadingIn();
                return;
        }
    }
    private void UpdateBackground(float dt)
    {
        bgTimer += dt;

        if (bgTimer >= bgPeriod)
        {
            bgTimer -= bgPeriod;
        }

        // Example: a timer of 0.6 s with 0.25 s changes selects texture 2.
        int index = Mathf.FloorToInt(bgTimer / timeBetweenBgChanges);

        Texture2D bgTex = emissiveBgTextures[index];
        bgMat.SetTexture(emissionMapHash, bgTex);
    }
    private void UpdatePrizesZone(float dt)
    {
        prizesTimer += dt;

        if (prizesTimer >= prizesPeriod)
        {
            prizesTimer -= prizesPeriod;
        }

        int index = Mathf.FloorToInt(prizesTimer / timeBetweenPrizesChanges);

        Texture2D prizesTex = emissivePrizesTextures[index];
        prizesMat.SetTexture(emissionMapHash, prizesTex);
    }

    private void UpdateSlots(float dt)
    {
        switch (slotState)
        {
            case SlotState.ShowingResults:
                UpdateSlotsShowingResults(dt);
                return;

            case SlotState.Accelerating:
                UpdateSlotsAccelerating(dt);
                return;

            case SlotState.Spinning:
                UpdateSlotsSpinning(dt);
                return;

            case SlotState.GettingResults:
                UpdateSlotsDecelerating(dt);
                return;
        }
    }

    private void UpdateLightFull()
    {
        Color col = glowColorFactor * machineLightCols[lightColIndex];
        machineMat.SetColor(emissionColorHash, col);
        if (slotMachineLight != null)
        {
            slotMachineLight.color = col;
        }

        if (lightTimer >= timeLightFullColor)
        {
            lightState = LightState.FadingOut;
            lightTimer = 0f;
        }
    }
    private void UpdateLightFadingOut()
    {
        float t = Mathf.Clamp01(lightTimer / timeLightFadingOut);
        // Dims the current colour from glow toward dark brightness.
        Color col = Mathf.Lerp(glowColorFactor, darkColorFactor, t) * machineLightCols[lightColIndex];

        machineMat.SetColor(emissionColorHash, col);
        if (slotMachineLight != null)
        {
            slotMachineLight.color = col;
        }

        if (lightTimer >= timeLightFadingOut)
        {
            lightState = LightState.FadingIn;
            lightTimer = 0f;
            // The colour index advances as the fade out ends, so fading in blends from the old
            // colour darkened to the new colour at glow.
            lightColIndex = (lightColIndex + 1) % (machineLightCols.Length);
        }
    }
    private void UpdateLightFadingIn()
    {
        // Wraps to the last colour when the current index is 0.
        int firstIndex = lightColIndex > 0 ? lightColIndex - 1 : machineLightCols.Length - 1;
        Color prevCol = darkColorFactor * machineLightCols[firstIndex];
        Color nextCol = glowColorFactor * machineLightCols[lightColIndex];

        float t = Mathf.Clamp01(lightTimer / timeLightFadingIn);
        Color col = Color.Lerp(prevCol, nextCol, t);

        machineMat.SetColor(emissionColorHash, col);
        if (slotMachineLight != null)
        {
            slotMachineLight.color = col;
        }


        if (lightTimer >= timeLightFadingIn)
        {
            lightState = LightState.FullLight;
            lightTimer = 0f;
        }
    }

    private void UpdateSlotsShowingResults(float dt)
    {
        slotTimer += dt;
        if (slotTimer >= timeShowingResult)
        {
            //Move to next state
            for (int i = 0; i < NumSlots; i++)
            {
                // Integer Random.Range excludes its maximum, so a reel passes from
                // minItemsToSpinThrough up to that plus numItemsInTexture minus one items.
                // Example: 64 and 8 give 8 to 8.875 texture turns, which at speed 4 take 2 to
                // about 2.22 s.
                float numSpinsToEndInNumSlot = (float)UnityEngine.Random.Range(minItemsToSpinThrough, minItemsToSpinThrough + numItemsInTexture) / numItemsInTexture;
                spinDuration[i] = numSpinsToEndInNumSlot / spinningSpeed;

                timeSpinning[i] = 0f;

                // Reels return to default emission as the blinking stops.
                slotMats[i].SetColor("_EmissionColor", defaultEmissionColor);
            }

            slotState = SlotState.Accelerating;
            slotTimer = 0f;
            return;
        }

        // Alternates glow and default emission every timeGlowingShowingResult seconds; 0.25 s
        // gives four glows in the default 2 s.
        int blink = Mathf.FloorToInt(slotTimer / timeGlowingShowingResult) % 2;
        Color col = blink == 0 ? glowingEmissionColor : defaultEmissionColor;

        for (int i = 0; i < slotMats.Length; i++)
        {
            slotMats[i].SetColor("_EmissionColor", col);
        }
    }
    private void UpdateSlotsAccelerating(float dt)
    {
        slotTimer += dt;
        for (int i = 0; i < NumSlots; i++)
        {
            // Reels start in turn: with 0.5 s between them, reel 0 starts at once, reel 1 after
            // 0.5 s and reel 2 after 1 s, when the state moves on. timeSpinning counts from each
            // reel's own start, so they also stop in turn.
            if (slotTimer >= i * timeBetweenSlots)
            {
                timeSpinning[i] += dt;

                slotTextureOffset[i] += spinningSpeed * dt;

                slotMats[i].SetFloat(slotOffsetHash, slotTextureOffset[i]);
                slotsSpinningSpeed[i] = spinningSpeed;
                slotMats[i].SetFloat(slotSpeedHash, slotsSpinningSpeed[i]);
            }
        }

        if (slotTimer >= (NumSlots - 1) * timeBetweenSlots)
        {
            slotState = SlotState.Spinning;
            slotTimer = 0f;
        }

    }
    /// <summary>
    /// Runs once the first reel has stopped: only moving reels advance, each stops at its own
    /// duration, and the cycle returns to showing results when every reel has stopped.
    /// </summary>
    private void UpdateSlotsDecelerating(float dt)
    {
        var allDone = true;
        slotTimer += dt;
        for (int i = 0; i < NumSlots; ++i)
        {
            if (slotsSpinningSpeed[i] > 0f)
            {
                timeSpinning[i] += dt;

                slotTextureOffset[i] += slotsSpinningSpeed[i] * dt;

                if (timeSpinning[i] >= spinDuration[i])
                {
                    StopSlot(i);
                }
                else
                {
                    allDone = false;
                }

                slotMats[i].SetFloat(slotOffsetHash, slotTextureOffset[i]);
                slotMats[i].SetFloat(slotSpeedHash, slotsSpinningSpeed[i]);
            }
        }

        if (!allDone)
        {
            return;
        }

        // Move to next state
        slotState = SlotState.ShowingResults;
        slotTimer = 0f;
    }

    /// <summary>
    /// Advances all reels; as soon as any reel reaches its duration the state moves to
    /// GettingResults, and a stopped reel stays put because its speed is zero.
    /// </summary>
    private void UpdateSlotsSpinning(float dt)
    {
        bool mustStop = false;

        slotTimer += dt;
        for (int i = 0; i < NumSlots; ++i)
        {
            timeSpinning[i] += dt;

            slotTextureOffset[i] += slotsSpinningSpeed[i] * dt;

            if (timeSpinning[i] >= spinDuration[i])
            {
                StopSlot(i);
                mustStop = true;
            }

            slotMats[i].SetFloat(slotOffsetHash, slotTextureOffset[i]);
            slotMats[i].SetFloat(slotSpeedHash, slotsSpinningSpeed[i]);
        }

        if (!mustStop)
        {
            return;
        }

        // Move to next state
        slotState = SlotState.GettingResults;
        slotTimer = 0f;
    }

    /// <summary>
    /// Zeroes the speed and snaps the offset to the nearest item position relative to
    /// defaultSlotOffset. Example: with 8 items and offset 0.1, 3.37 wraps to 0.37, gives 0.27 and
    /// 2.16 items, rounds to 2, and ends at 0.35.
    /// </summary>
    private void StopSlot(int i)
    {
        slotsSpinningSpeed[i] = 0;
        slotTextureOffset[i] %= 1;
        var realPosition = slotTextureOffset[i] - defaultSlotOffset;
        realPosition = Mathf.Round(realPosition * numItemsInTexture);
        realPosition /= numItemsInTexture;
        slotTextureOffset[i] = realPosition + defaultSlotOffset;
    }
}
