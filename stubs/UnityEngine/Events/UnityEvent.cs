// Stand-in for UnityEngine.Events (UnityEvent, UnityAction) (Unity engine is not rebuilt; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    // Runtime listeners, called in the order they were added (not copied by Instantiate, as in Unity).
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized]
        List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}
