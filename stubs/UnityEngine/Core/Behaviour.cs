// Stand-in for UnityEngine's Behaviour and MonoBehaviour (Unity engine is not rebuilt; see README).
using System;
using System.Collections;

namespace UnityEngine
{
    // A component that can be enabled; MonoBehaviours get OnEnable/OnDisable when this changes.
    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value)
                {
                    return;
                }
                enabledFlag = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb != null)
                {
                    Engine.EnabledChanged(mb);
                }
            }
        }
    }

    // Game scripts: lifecycle methods are found by reflection (see Engine); coroutines run in the player loop.
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableCalled;
        internal bool started;
        internal bool startQueued;
        internal Action fixedAction;
        internal Action updateAction;
        internal Action lateAction;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }

        public void StopAllCoroutines()
        {
            Engine.StopCoroutines(this);
        }
    }
}
