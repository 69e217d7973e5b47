using UnityEngine;

namespace Boot
{
    // The intro scene: the game's boot object, the studio logo, the saving warning and the loading bar, run by
    // IntroController, and the font manager the game keeps from its first scene on.
    public static class IntroScene
    {
        public static void Build()
        {
            GameObject root = new GameObject("Intro", typeof(Canvas));
            IntroController intro = root.AddComponent<IntroController>();
            intro.localization = SceneBuilder.DataText("Localization", "Localization.txt");
            SceneBuilder.FillUILeaves(intro);

            // The game's boot object: the setup info, the save system and the network manager, the platform's start
            new GameObject("STC2PlatformInit", typeof(STC2PlatformInit));

            // Kept for the whole game: it swaps the fonts of the texts for Asian languages
            new GameObject("AsianFontManager", typeof(AsianFontManager));
        }
    }
}
