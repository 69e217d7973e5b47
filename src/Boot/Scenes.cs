using UnityEngine;

namespace Boot
{
    // The scenes the code loads, each built by code from what the Unity scene held.
    public static class Scenes
    {
        public const string Intro = "Intro";

        public static void Register()
        {
            UnityPlayer.RegisterScene(Intro, IntroScene.Build);
            UnityPlayer.RegisterScene(GameConstants.MenusScene, MenusScene.Build);
            UnityPlayer.RegisterScene(GameConstants.LoadingScene, LoadingScene.Build);
            foreach (TrackInfo track in LevelManager.ParseTracks(SceneBuilder.DataText("Tracks", "tracks.txt").text))
            {
                UnityPlayer.RegisterScene(track.sceneName, () => TrackScene.Build(track));
            }
        }
    }
}
