// Stand-in for UnityEngine.Playables (PlayableDirector) (Unity engine is not rebuilt; see README).
namespace UnityEngine.Playables
{
    // A timeline player with no timeline assets here: playing and stopping change nothing the game reads.
    public class PlayableDirector : Behaviour
    {
        public void Play()
        {
        }

        public void Stop()
        {
        }
    }
}
