// Stand-in for UnityEngine's Screen, Resolution, Cursor and CursorLockMode (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    // A virtual display: its modes, the current one and the window state.
    public static class Screen
    {
        static readonly Resolution[] modes =
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 }
        };

        static Resolution current = modes[2];

        public static int width
        {
            get { return current.width; }
        }

        public static int height
        {
            get { return current.height; }
        }

        public static bool fullScreen { get; set; } = true;

        public static Resolution currentResolution
        {
            get { return current; }
        }

        public static Resolution[] resolutions
        {
            get { return (Resolution[])modes.Clone(); }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            current = new Resolution { width = width, height = height };
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
