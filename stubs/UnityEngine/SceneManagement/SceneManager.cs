// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) (Unity engine is not rebuilt; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    // One loaded (or unloaded) scene; GameObjects point to it.
    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal bool isLoaded;
    }

    public struct Scene
    {
        internal readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        SceneData Data
        {
            get { return SceneManager.Get(handle); }
        }

        public string name
        {
            get { return Data != null ? Data.name : null; }
        }

        public bool isLoaded
        {
            get { return Data != null && Data.isLoaded; }
        }

        public GameObject[] GetRootGameObjects()
        {
            return Data != null ? Engine.Roots(Data).ToArray() : new GameObject[0];
        }
    }

    // Scenes are built by the builders the host registers (UnityPlayer.RegisterScene); loads finish at the end of a frame.
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static SceneData active;
        static SceneData dontDestroy;
        static SceneData building;
        static int lastHandle;

        internal static SceneData Get(int handle)
        {
            SceneData data;
            return scenes.TryGetValue(handle, out data) ? data : null;
        }

        static SceneData NewScene(string name)
        {
            SceneData data = new SceneData { handle = ++lastHandle, name = name, isLoaded = true };
            scenes[data.handle] = data;
            return data;
        }

        // New objects go to the scene being built, else to the active scene (an untitled one before any load).
        internal static SceneData CreationTarget()
        {
            if (building != null)
            {
                return building;
            }
            if (active == null)
            {
                active = NewScene("Untitled");
                loaded.Add(active);
            }
            return active;
        }

        internal static SceneData DontDestroyScene()
        {
            if (dontDestroy == null)
            {
                dontDestroy = NewScene("DontDestroyOnLoad");
            }
            return dontDestroy;
        }

        internal static void Register(string name, Action build)
        {
            builders[name] = build;
        }

        public static int sceneCount
        {
            get { return loaded.Count; }
        }

        public static Scene GetSceneAt(int index)
        {
            return new Scene(loaded[index].handle);
        }

        public static Scene GetActiveScene()
        {
            if (active == null)
            {
                CreationTarget();
            }
            return new Scene(active != null ? active.handle : 0);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData data in loaded)
            {
                if (data.name == name)
                {
                    return new Scene(data.handle);
                }
            }
            return new Scene(0);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            AsyncOperation op = new AsyncOperation { sceneName = sceneName };
            operations.Add(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = Get(scene.handle);
            if (data == null || !data.isLoaded || data == dontDestroy)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            AsyncOperation op = new AsyncOperation { unload = data };
            operations.Add(op);
            return op;
        }

        // Moves every object of the source scene into the destination; the source is unloaded.
        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            SceneData from = Get(sourceScene.handle);
            SceneData to = Get(destinationScene.handle);
            if (from == null || to == null || !from.isLoaded || !to.isLoaded || from == to)
            {
                Debug.LogError("MergeScenes needs two different loaded scenes.");
                return;
            }
            Engine.MoveScene(from, to);
            from.isLoaded = false;
            loaded.Remove(from);
            if (active == from)
            {
                active = to;
            }
        }

        // Loads advance at the end of each frame: progress 0.3, 0.6, 0.9, then (if activation is allowed) the scene is built.
        internal static void ProcessOperations()
        {
            while (operations.Count > 0)
            {
                AsyncOperation op = operations[0];
                if (op.unload == null && op.prog < 0.9f)
                {
                    op.prog = Math.Min(0.9f, op.prog + 0.3f);
                    return;
                }
                operations.RemoveAt(0);
                if (op.unload != null)
                {
                    Unload(op.unload);
                }
                else
                {
                    LoadNow(op.sceneName);
                    op.prog = 1f;
                }
                op.done = true;
            }
        }

        // A single-mode load first unloads every loaded scene (DontDestroyOnLoad objects stay); Awake/OnEnable run after the builder.
        internal static void LoadNow(string name)
        {
            foreach (SceneData data in loaded.ToArray())
            {
                Engine.DestroyScene(data);
                data.isLoaded = false;
            }
            loaded.Clear();
            SceneData scene = NewScene(name);
            scene.isLoaded = false;
            loaded.Add(scene);
            active = scene;
            building = scene;
            Engine.BeginDefer();
            try
            {
                builders[name]();
            }
            finally
            {
                building = null;
                scene.isLoaded = true;
                Time.levelLoadTimeD = Time.timeD;
                Engine.EndDefer();
            }
            // Objects destroyed in Awake are gone before the scene's first Start, as in Unity.
            Engine.ProcessDestroyQueue();
        }

        static void Unload(SceneData data)
        {
            if (!data.isLoaded)
            {
                return;
            }
            if (loaded.Count == 1 && loaded[0] == data)
            {
                Debug.LogWarning("Unloading the last loaded scene is not supported.");
                return;
            }
            Engine.DestroyScene(data);
            data.isLoaded = false;
            loaded.Remove(data);
            if (active == data)
            {
                active = loaded[0];
            }
        }
    }
}
