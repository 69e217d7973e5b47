using UnityEngine;
using Shared.IO;
using Shared.Serialization;

// Graphics settings of this machine, kept in their own file (not with the user).
public class GraphicsOptions : ISerializable
{
    public enum ReflectionsQuality
    {
        Off,
        ScreenReflections,
        ReflectionProbeHigh,
        ReflectionProbeMedium
    }

    private const string FileName = "graphics.sav";

    private static GraphicsOptions instance;

    public static GraphicsOptions Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new GraphicsOptions();
            }
            return instance;
        }
    }

    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public bool Fullscreen { get; set; }
    public bool UseMotionBlur { get; set; } = true;
    public bool UseAmbientOcclusion { get; set; } = true;
    public bool UseAntialiasing { get; set; } = true;
    public ReflectionsQuality Reflections { get; set; } = ReflectionsQuality.ScreenReflections;

    private GraphicsOptions()
    {
        // Until a file says otherwise, the screen as it is
        ScreenWidth = Screen.width;
        ScreenHeight = Screen.height;
        Fullscreen = Screen.fullScreen;
    }

    // Reads the saved settings; without a file the current ones stay
    public void Load()
    {
        SaveSystem.Read(FileName, this);
    }

    public void Save()
    {
        SaveSystem.Write(FileName, this);
    }

    // Applies the resolution and the full screen mode (the other settings are read by the cameras
    // and the car visuals when they start)
    public void Apply()
    {
        Screen.SetResolution(ScreenWidth, ScreenHeight, Fullscreen);
    }

    public void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);
        serializer.Serialize("screenWidth", ScreenWidth);
        serializer.Serialize("screenHeight", ScreenHeight);
        serializer.Serialize("fullscreen", Fullscreen);
        serializer.Serialize("useMotionBlur", UseMotionBlur);
        serializer.Serialize("useAmbientOcclusion", UseAmbientOcclusion);
        serializer.Serialize("useAntialiasing", UseAntialiasing);
        serializer.Serialize("reflections", (int)Reflections);
        serializer.EndObject(attribName);
    }

    public bool Deserialize(IBasicDeserializer deserializer)
    {
        int width = ScreenWidth;
        int height = ScreenHeight;
        bool fullscreen = Fullscreen;
        bool motionBlur = UseMotionBlur;
        bool ambientOcclusion = UseAmbientOcclusion;
        bool antialiasing = UseAntialiasing;
        int reflections = (int)Reflections;

        bool success = deserializer.Deserialize("screenWidth", ref width);
        success &= deserializer.Deserialize("screenHeight", ref height);
        success &= deserializer.Deserialize("fullscreen", ref fullscreen);
        success &= deserializer.Deserialize("useMotionBlur", ref motionBlur);
        success &= deserializer.Deserialize("useAmbientOcclusion", ref ambientOcclusion);
        success &= deserializer.Deserialize("useAntialiasing", ref antialiasing);
        success &= deserializer.Deserialize("reflections", ref reflections);

        ScreenWidth = width;
        ScreenHeight = height;
        Fullscreen = fullscreen;
        UseMotionBlur = motionBlur;
        UseAmbientOcclusion = ambientOcclusion;
        UseAntialiasing = antialiasing;
        Reflections = (ReflectionsQuality)reflections;

        return success;
    }
}
