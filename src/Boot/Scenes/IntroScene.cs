using UnityEngine;

namespace Boot
{
    // The intro scene: the studio logo, the saving warning and the loading bar, run by IntroController.
    public static class IntroScene
    {
        public static void Build()
        {
            GameObject root = new GameObject("Intro", typeof(Canvas));
            IntroController intro = root.AddComponent<IntroController>();
            intro.localization = SceneBuilder.DataText("Localization", "Localization.txt");
            SceneBuilder.FillUILeaves(intro);
        }
    }
}
