/*
 * Drives a spectrum display on the road mesh from the music. Start makes sure the game theme plays
 * and takes the music AudioSource. Each frame, Update reads 1024 spectrum bins and sums them into
 * 32 frequency bars. It normalises and eases those sums, then applies a gravity fall so bars drop
 * smoothly. Finally it paints the bars into a 64x16 black-and-white texture that the road material
 * samples as _SpectrumMap. The steps share the bar arrays and must run in this order.
 */
using Shared.Maths;
using UnityEngine;

public class MusicSpectrumGround : MonoBehaviour
{
    public const int NumSamples = 1024;
    public const int NumBars = 32;
    public const float MinFrequencyInSpectrum = 0.0f;
    public const float MaxFrequencyInSpectrum = 22050;
    public const int LowResWidth = 64;
    public const int LowResHeight = 16;
    public const int HighResWidth = 2048;
    public const int HighResHeight = 512;

    public MeshRenderer meshRenderer;

    public float normalizationValue = 1.0f;

    public InterpolationType interpType = InterpolationType.QuadraticEaseOut;

    public float gravity = 1.0f;

    private AudioSource musicSource;
    private Color32[] lowResPixels;
    private Texture2D lowResTexture;

    private float musicVolume = 1.0f;

    private float[] samples = new float[NumSamples];

    private float[] currBarIntensities = new float[NumBars];
    private float[] barIntensities = new float[NumBars];
    private float[] barVels = new float[NumBars];
    private float[] barSizes = new float[NumBars];

    private Material mat;
    private int spectrumMapId;

    /// <summary>
    /// The upper edge in Hz of each of the 32 bars. Bars are narrow at the low end and widen
    /// upward. The last edge equals MaxFrequencyInSpectrum, so the top bar reaches the end of the
    /// spectrum.
    /// </summary>
    public static readonly float[] FreqDivisions = {40, 80, 120, 160, 200, 240, 280, 320,
                                            400, 480, 560, 640, 800, 960, 1120, 1280,
                                            1600, 1920, 2240, 2560, 3200, 3840, 4480, 5120,
                                            6400, 7680, 8960, 10240, 12800, 15360, 17920, 22050};


    void Start()
    {
        STC2MusicManager manager = STC2MusicManager.Instance;
        if (manager == null)
        {
            manager = STC2MusicManager.Create();
        }

        // The game theme starts only when nothing is playing, so a track already running carries
        // on.
        if (manager.PlayState == STC2MusicManager.MusicPlayState.NotPlaying)
        {
            manager.PlayGameTheme();
        }

        musicSource = manager.Source;

        CreateTextures();

        // If no renderer was assigned, a child named "Road Mesh" is used.
        if (meshRenderer == null)
        {
            Transform roadMeshTransform = transform.Find("Road Mesh");
            meshRenderer = roadMeshTransform != null ? roadMeshTransform.GetComponent<MeshRenderer>() : null;
        }

        spectrumMapId = Shader.PropertyToID("_SpectrumMap");
        // The spectrum texture goes onto a copy of the material, which then replaces the
        // renderer's material.
        mat = new Material(meshRenderer.material);
        mat.SetTexture(spectrumMapId, lowResTexture);
        meshRenderer.material = mat;
    }

    // Update is called once per frame
    void Update()
    {
        float dt = Time.deltaTime;

        // Retrieve spectrum data since previous frame
        musicSource.GetSpectrumData(samples, 0, FFTWindow.Rectangular);
        // Volume is floored at 0.1 because it later divides the intensities, so quiet music is
        // boosted by at most 10x.
        musicVolume = Mathf.Max(0.1f, musicSource.volume);

        // Process data than upsample it to bars
        AccumulateBarFrequencies();
        ProcessCurrBarIntensities(dt);

        // Convert bars into pixels suitable for a shader
        UpdateLowResTexture();
    }

    private void CreateTextures()
    {
        // 64 x 16 = 1024 pixels, the same count as NumSamples.
        lowResPixels = new Color32[NumSamples];
        lowResTexture = new Texture2D(LowResWidth, LowResHeight, TextureFormat.ARGB32, false);
        lowResTexture.name = "Low Res Music Texture";
        lowResTexture.hideFlags = HideFlags.HideAndDontSave;
        // Point filtering keeps each bar's cells as hard-edged blocks.
        lowResTexture.filterMode = FilterMode.Point;
    }


    // Per frame evaluation
    private void AccumulateBarFrequencies()
    {
        // Clear
        System.Array.Clear(currBarIntensities, 0, currBarIntensities.Length);

        int freqDivisionsIndex = 0;
        // Bin width is 22050 / 1023, about 21.55 Hz, so bin i sits at i x 21.55 Hz. Bin 2, near 43
        // Hz, is the first to reach the 40 Hz edge.
        float sampleFreqRange = MaxFrequencyInSpectrum / (samples.Length - 1);
        for (int i = 0; i < samples.Length; i++)
        {
            float intensity = samples[i];
            float freq = i * sampleFreqRange;
            
            // Bins below the current edge, and every bin once the last bar is reached, add fully
            // to the current bar. A bin at or past the edge is split between this bar and the
            // next, and then the index moves on. The index advances one bar per bin at most; edges
            // at least 40 Hz apart never skip a bar with 21.55 Hz bins.
            if (freq < FreqDivisions[freqDivisionsIndex] || freqDivisionsIndex == currBarIntensities.Length - 1)
            {
                currBarIntensities[freqDivisionsIndex] += intensity;
            }
            else
            {
                float intensity0_1 = (FreqDivisions[freqDivisionsIndex] - freq) / sampleFreqRange;
                currBarIntensities[freqDivisionsIndex] += intensity0_1 * intensity;
                freqDivisionsIndex++;
                currBarIntensities[freqDivisionsIndex] += (1.0f - intensity0_1) * intensity;
            }
        }
    }

    /// <summary>
    /// Same accumulation as the instance method, but on arrays the caller supplies. freqDivisions
    /// needs at least barIntensities.Length entries, and the bin width still assumes the 22050 Hz
    /// maximum.
    /// </summary>
    public static void AccumulateBarFrequencies(float[] barIntensities, float[] samples, float[] freqDivisions)
    {
        // Clear
        System.Array.Clear(barIntensities, 0, barIntensities.Length);

        int freqDivisionsIndex = 0;
        float sampleFreqRange = MaxFrequencyInSpectrum / (samples.Length - 1);
        for (int i = 0; i < samples.Length; i++)
        {
            float intensity = samples[i];
            float freq = i * sampleFreqRange;
            if (freq < freqDivisions[freqDivisionsIndex] || freqDivisionsIndex == barIntensities.Length - 1)
            {
                barIntensities[freqDivisionsIndex] += intensity;
            }
            else
            {
                float intensity0_1 = (freqDivisions[freqDivisionsIndex] - freq) / sampleFreqRange;
                barIntensities[freqDivisionsIndex] += intensity0_1 * intensity;
                freqDivisionsIndex++;
                barIntensities[freqDivisionsIndex] += (1.0f - intensity0_1) * intensity;
            }
        }
    }

    private void ProcessCurrBarIntensities(float dt)
    {
        // Each frame we get the new intensity.
        // We then calculate the compare this with a velocity based value:
        // v = u + g*dt
        // len = u*dt + 0.5*g*dt^2
        // Where u and g are starting speed and gravity

        // Using the intensity we then interpolate a size for the bar.
        // Normalize each sample based on the overall normalization value
        float invMusicVolume = 1.0f / musicVolume;
        for (int i = 0; i < NumBars; i++)
        {
            // With normalizationValue 1 and volume 0.5, a raw sum of 0.3 becomes 0.6 before the
            // easing curve. Anything above 1 is clamped.
            float intensity01 = Mathf.Clamp01(currBarIntensities[i] / normalizationValue * invMusicVolume);
            currBarIntensities[i] = BasicInterpolation.Interpolate(interpType, intensity01);
        }

        // Calculate bar sizes
        float velDelta = gravity * dt;
        for (int i = 0; i < NumBars; i++)
        {
            // Each bar's fall speed grows by gravity x dt per frame, and the bar drops by that
            // speed. A new reading above the falling value replaces it at once.
            barVels[i] += velDelta;
            float lenDelta = barIntensities[i] - barVels[i];
            barIntensities[i] = Mathf.Max(currBarIntensities[i], lenDelta);

            // When the new reading won the Max, the fall starts again from rest.
            if (barIntensities[i] != lenDelta)
            {
                // Then we hit the bottom
                barVels[i] = 0;
            }

            // Scaled to texture rows: an intensity of 0.5 gives a bar 8 of the 16 rows tall.
            barSizes[i] = barIntensities[i] * LowResHeight;
        }
    }

    private void UpdateLowResTexture()
    {
        // Calculate values
        for(int yy = 0; yy < LowResHeight; yy++)
        {
            int xIndex = yy * LowResWidth;
            for(int xx = 0; xx < LowResWidth;)
            {
                // Each bar covers two columns (xx / 2). Every pixel is fully on or off: a bar of
                // size 3.7 lights rows 0 to 3, since the rounded, clamped value is 1, and leaves
                // row 4 off. Row 0 is the bottom of the texture, so bars grow upward.
                byte val = (byte)(Mathf.RoundToInt(Mathf.Clamp01(barSizes[xx / 2] - yy)) * 255);
                lowResPixels[xIndex] = new Color32(val, val, val, 255);
                
                xx++;
                xIndex++;
            }
        }

        lowResTexture.SetPixels32(lowResPixels);
        // Apply uploads the edited pixels to the GPU every frame.
        lowResTexture.Apply();
    }
}
