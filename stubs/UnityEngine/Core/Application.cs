// Stand-in for UnityEngine's Application (Unity engine is not rebuilt; see README).
using System.IO;

namespace UnityEngine
{
    // Paths come from the host (UnityPlayer); Quit asks the host to stop after the frame.
    public static class Application
    {
        public static bool isPlaying
        {
            get { return true; }
        }

        public static bool runInBackground { get; set; }

        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(UnityPlayer.PersistentDataPath);
                return UnityPlayer.PersistentDataPath;
            }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(UnityPlayer.DataPath, "StreamingAssets"); }
        }

        public static void Quit()
        {
            Engine.RequestQuit();
        }
    }
}
