// Stand-in for UnityEngine.Serialization (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine.Serialization
{
    // Old field name for data saved before a rename; nothing is loaded from Unity data here.
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}
