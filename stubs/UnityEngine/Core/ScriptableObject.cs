// Stand-in for UnityEngine's ScriptableObject (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine
{
    // Data object outside scenes; CreateInstance applies the serializer rules, then Awake and OnEnable.
    public class ScriptableObject : Object
    {
        internal bool enableCalled;

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Serializer.New(type);
            Serializer.Fill(so, 0);
            Engine.InitScriptable(so);
            return so;
        }
    }
}
