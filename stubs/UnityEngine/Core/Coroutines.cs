// Stand-in for UnityEngine's coroutine and yield instruction types (Unity engine is not rebuilt; see README).
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    // A running coroutine: a stack of enumerators (nested IEnumerator yields) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            Frame,
            Seconds,
            FixedUpdate,
            EndOfFrame,
            Custom,
            Operation,
            Routine
        }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Wait wait;
        internal object waitObject;
        internal double until;
        internal int yieldFrame;
        internal int yieldPhase;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    // Waits in scaled game time.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    // Waits while keepWaiting is true (checked once a frame after Update).
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    // Waits in unscaled time (the host's clock), counted from when it is made: the game makes a new one for
    // each wait and yields it at once.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double end;

        public WaitForSecondsRealtime(float time)
        {
            end = Time.unscaledTimeD + time;
        }

        public override bool keepWaiting
        {
            get { return Time.unscaledTimeD < end; }
        }
    }

    // Progress of a scene load or unload, advanced by SceneManager at the end of each frame.
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        internal float prog;
        internal string sceneName;
        internal SceneData unload;

        public bool isDone
        {
            get { return done; }
        }

        public float progress
        {
            get { return prog; }
        }
    }
}
