// Stand-in for Steamworks.NET's SteamManager script (starts the Steam stand-in client; see README).
using Steamworks;
using UnityEngine;

// Starts the Steam client when first asked about it, lives across scenes and runs its callbacks every frame
public class SteamManager : MonoBehaviour
{
    private static SteamManager instance;

    private bool initialized;

    private static SteamManager Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new GameObject("SteamManager");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SteamManager>();
                instance.initialized = SteamAPI.Init();
            }
            return instance;
        }
    }

    public static bool Initialized
    {
        get { return Instance.initialized; }
    }

    private void Update()
    {
        if (initialized)
        {
            SteamAPI.RunCallbacks();
        }
    }

    private void OnDestroy()
    {
        if (instance == this && initialized)
        {
            SteamAPI.Shutdown();
        }
    }
}
