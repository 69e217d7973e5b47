// Stand-in host: plays the Unity player's part (not part of Unity's API).
using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class UnityPlayer
    {
        sealed class Scope : IDisposable
        {
            bool closed;

            public void Dispose()
            {
                if (!closed)
                {
                    closed = true;
                    Engine.prefabDepth--;
                }
            }
        }

        // build() creates the scene's objects.
        public static void RegisterScene(string name, Action build)
        {
            SceneManager.Register(name, build);
        }

        // Like the player opening scene 0: built at once, Start comes with the first frame.
        public static void LoadFirstScene(string name)
        {
            SceneManager.LoadNow(name);
        }

        // One player-loop frame of unscaled dt.
        public static void Frame(float dt)
        {
            Engine.Frame(dt);
        }

        // Frames until the time has passed (stops early when the game quits).
        public static void Run(float seconds, float frameDt = 1f / 60f)
        {
            int frames = (int)Math.Ceiling(seconds / frameDt - 1e-4);
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                Engine.Frame(frameDt);
            }
        }

        // Objects created inside are prefab assets: no scene, no callbacks, not found, survive scene loads.
        // The scene that holds the objects kept with DontDestroyOnLoad (Unity's editor lists it beside the loaded scenes).
        public static SceneManagement.Scene DontDestroyOnLoadScene
        {
            get { return new SceneManagement.Scene(SceneManagement.SceneManager.DontDestroyScene().handle); }
        }

        public static IDisposable PrefabScope()
        {
            Engine.prefabDepth++;
            return new Scope();
        }

        // Keyboard state read by Input.
        public static void SetKey(KeyCode key, bool down)
        {
            Input.SetKey(key, down);
        }

        public static string PersistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".stc2");

        // Folder of the shipped data (the copy of src/Data next to the program).
        public static string DataPath { get; } = Path.Combine(AppContext.BaseDirectory, "Data");

        // Application.Quit() was called.
        public static bool QuitRequested
        {
            get { return Engine.quitRequested; }
        }
    }
}
