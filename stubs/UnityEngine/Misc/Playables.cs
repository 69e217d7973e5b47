// Stand-in for UnityEngine.Playables (PlayableDirector, PlayState) (Unity engine is not rebuilt; see README).
namespace UnityEngine.Playables
{
    public enum PlayState
    {
        Paused = 0,
        Playing = 1
    }

    // A timeline player; only its play state is kept (no timeline assets here).
    public class PlayableDirector : Behaviour
    {
        public PlayState state { get; private set; }

        public void Play()
        {
            state = PlayState.Playing;
        }

        public void Stop()
        {
            state = PlayState.Paused;
        }
    }
}
