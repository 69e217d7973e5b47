/*
 * Serializable set of procedural sky settings: sky gradient, ground colours, sun disc, sun and
 * horizon halos, plus a sun light intensity. ApplyToSkyMat writes the visual settings into a sky
 * material's shader properties. Lerp blends two configs field by field, so a sky can move smoothly
 * between presets.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Shared;
using Shared.Maths;

[System.Serializable]
public class ProceduralSkyConfig
{
    public Color topSkyColor = new Color(0.3f,0.5f,0.8f);
    public Color midSkyColor = new Color(0.4f,0.6f,0.9f);
    public Color botSkyColor = new Color(0.6f,0.8f,1.0f);
    /// <summary>
    /// Range attributes only limit the Inspector sliders; values set from code are not clamped.
    /// </summary>
    [Range(1.0f, 89.0f)] public float midAngle = 45.0f;

    // Ground colors
    public Color horizonGroundColor = new Color(0.6f,0.35f,0.1f);
    public Color bottomGroundColor = new Color(0.4f,0.25f,0.0f);
    [Range(1.0f, 90.0f)] public float groundBottomAngle = 60.0f;

    // Sun
    public Vector3 sunLightDir = new Vector3(0,-1,0);
    /// <summary>
    /// An HDR colour with alpha, so components may exceed 1, as the default green of 1.2 does.
    /// </summary>
    [ColorUsage(true,true)]
    public Color sunColor = new Color(0.85f,1.2f,0.5f, 1.0f);
    [Range(0.0f, 250.0f)] 
    public float sunDiscInnerRadius = 45.0f;
    [Range(0.0f, 250.0f)] 
    public float sunDiscOuterRadius = 55.0f;

    // Sun halo
    [ColorUsage(true,true)]
    public Color sunHaloInnerColor = new Color(1, 0.8f, 0.0f, 0.75f);
    [ColorUsage(true,true)]
    public Color sunHaloOuterColor = new Color(1, 0.25f, 0.0f, 0.5f);
    [Range(0.0f, 500.0f)] 
    public float sunHaloMidPoint = 100.0f;
    [Range(0.0f, 1000.0f)] 
    public float sunHaloMaxFallOff = 250.0f;
    [Range(1.0f, 10.0f)] 
    public float sunHaloMaxMultiplier = 5.0f;
    [Range(0.5f, 5.0f)]
    public float sunHaloWidenFactor = 2.0f;

    // Horizon halo
    [ColorUsage(true,true)]
    public Color horizonHaloColor = new Color(1.0f, 0.9f, 0.1f, 1);
    [Range(0.0f,1.0f)] 
    public float horizonHaloIntensity = 0.5f;
    [Range(1,90)] public float horizonHaloFallOffAngle = 30.0f;

    // Light
    public float sunLightIntensity = 1.0f;

    /// <summary>
    /// Leaves every field at its initialiser default. The allocating Lerp overload starts from
    /// this.
    /// </summary>
    public ProceduralSkyConfig()
    {
    }

    public void ApplyToSkyMat(Material mat)
    {
        // Each call writes all twenty shader values, so applying a blended config replaces the
        // material's whole sky state.
        mat.SetColor("_TopSkyCol", topSkyColor);
        mat.SetColor("_MidSkyCol", midSkyColor);
        mat.SetColor("_BotSkyCol", botSkyColor);
        mat.SetFloat("_MidAngle", midAngle);

        mat.SetColor("_GroundHorizonCol", horizonGroundColor);
        mat.SetColor("_GroundBottomCol", bottomGroundColor);
        mat.SetFloat("_GroundBottomAngle", groundBottomAngle);

        // The Vector3 is widened to a Vector4 with w set to 0.
        mat.SetVector("_SunLightDir", sunLightDir);
        mat.SetColor("_SunColor", sunColor);
        mat.SetFloat("_SunDiscInnerRadius", sunDiscInnerRadius);
        mat.SetFloat("_SunDiscOuterRadius", sunDiscOuterRadius);
        mat.SetColor("_SunHaloInnerColor", sunHaloInnerColor);
        mat.SetColor("_SunHaloOuterColor", sunHaloOuterColor);
        mat.SetFloat("_SunHaloMidPoint", sunHaloMidPoint);
        mat.SetFloat("_SunHaloMaxFallOff", sunHaloMaxFallOff);
        mat.SetFloat("_SunHaloMaxMultiplier", sunHaloMaxMultiplier);
        mat.SetFloat("_SunHaloWidenFactor", sunHaloWidenFactor);
        mat.SetColor("_HorizonHaloCol", horizonHaloColor);
        mat.SetFloat("_HorizonHaloIntensity", horizonHaloIntensity);
        mat.SetFloat("_HorizonHaloFallOffAngle", horizonHaloFallOffAngle);
    }

    /// <summary>
    /// Allocates a new config on every call. The ref overload fills an existing object instead.
    /// </summary>
    public static ProceduralSkyConfig Lerp(ProceduralSkyConfig a, ProceduralSkyConfig b, float t)
    {
        ProceduralSkyConfig c = new ProceduralSkyConfig();
        Lerp(a, b, t, ref c);
        return c;
    }

    /// <summary>
    /// c must already exist, and its fields are overwritten in place. Passing a or b as c still
    /// works, since each field reads both inputs before writing. Color.Lerp, Mathf.Lerp and
    /// Vector3.Slerp all clamp t to 0 to 1.
    /// </summary>
    public static void Lerp(ProceduralSkyConfig a, ProceduralSkyConfig b, float t, ref  ProceduralSkyConfig c)
    {
        c.topSkyColor = Color.Lerp(a.topSkyColor, b.topSkyColor, t);
        c.midSkyColor = Color.Lerp(a.midSkyColor, b.midSkyColor, t);
        c.botSkyColor = Color.Lerp(a.botSkyColor, b.botSkyColor, t);
        c.midAngle = Mathf.Lerp(a.midAngle, b.midAngle, t);

        c.horizonGroundColor = Color.Lerp(a.horizonGroundColor, b.horizonGroundColor, t);
        c.bottomGroundColor = Color.Lerp(a.bottomGroundColor, b.bottomGroundColor, t);
        c.groundBottomAngle = Mathf.Lerp(a.groundBottomAngle, b.groundBottomAngle, t);

        // Slerp turns the direction along the arc between the two inputs: straight down to
        // horizontal at t = 0.5 gives a 45 degree tilt. Normalize then brings the result to unit
        // length even when the inputs were not.
        c.sunLightDir = Vector3.Slerp(a.sunLightDir, b.sunLightDir, t);
        c.sunLightDir.Normalize();
        c.sunColor = Color.Lerp(a.sunColor, b.sunColor, t);
        c.sunDiscInnerRadius = Mathf.Lerp(a.sunDiscInnerRadius, b.sunDiscInnerRadius, t);
        c.sunDiscOuterRadius = Mathf.Lerp(a.sunDiscOuterRadius, b.sunDiscOuterRadius, t);
        c.sunHaloInnerColor = Color.Lerp(a.sunHaloInnerColor, b.sunHaloInnerColor, t);
        c.sunHaloOuterColor = Color.Lerp(a.sunHaloOuterColor, b.sunHaloOuterColor, t);
        c.sunHaloMidPoint = Mathf.Lerp(a.sunHaloMidPoint, b.sunHaloMidPoint, t);
        c.sunHaloMaxFallOff = Mathf.Lerp(a.sunHaloMaxFallOff, b.sunHaloMaxFallOff, t);
        c.sunHaloMaxMultiplier = Mathf.Lerp(a.sunHaloMaxMultiplier, b.sunHaloMaxMultiplier, t);
        c.sunHaloWidenFactor = Mathf.Lerp(a.sunHaloWidenFactor, b.sunHaloWidenFactor, t);
        c.horizonHaloColor = Color.Lerp(a.horizonHaloColor, b.horizonHaloColor, t);
        c.horizonHaloIntensity = Mathf.Lerp(a.horizonHaloIntensity, b.horizonHaloIntensity, t);
        c.horizonHaloFallOffAngle = Mathf.Lerp(a.horizonHaloFallOffAngle, b.horizonHaloFallOffAngle, t);

        c.sunLightIntensity = Mathf.Lerp(a.sunLightIntensity, b.sunLightIntensity, t);
    }

}
