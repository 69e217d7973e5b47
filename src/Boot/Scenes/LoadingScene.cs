using UnityEngine;

namespace Boot
{
    // The loading scene: the track's picture and, once the next scene is loaded, the prompt to go on. The screen
    // outlives the scene it loads (it waits for A over the loaded track), so it is kept with DontDestroyOnLoad.
    public static class LoadingScene
    {
        public static void Build()
        {
            GameObject root = new GameObject("LoadingScreen", typeof(Canvas));
            LoadingScreenController loading = root.AddComponent<LoadingScreenController>();
            loading.shaderVariants = new ShaderVariantCollection();
            SceneBuilder.FillUILeaves(loading);
            loading.finishLoadingSentence.locId = "PRESS_A_TO_CONTINUE";
            Object.DontDestroyOnLoad(root);
        }
    }
}
