// Stand-in for UnityEngine's Object (Unity engine is not rebuilt; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Base of every engine object: identity, name, the destroyed == null rule, and the static object functions.
    public class Object
    {
        internal int instanceId;
        internal bool destroyed;
        internal string objectName = "";

        public Object()
        {
            instanceId = Engine.NextInstanceId();
        }

        public string name
        {
            get
            {
                Component c = this as Component;
                return c != null && c.go != null ? c.go.objectName : objectName;
            }
            set
            {
                Component c = this as Component;
                if (c != null && c.go != null)
                {
                    c.go.objectName = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (ReferenceEquals(o, null) && other != null)
            {
                return false;
            }
            return Compare(this, o);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        // A destroyed object compares equal to null, as in Unity.
        static bool Compare(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y)
        {
            return Compare(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !Compare(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        // Destruction: deferred to the end of the frame (or t seconds of game time later).
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                Engine.QueueDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            Engine.DontDestroyOnLoad(target);
        }

        // Instantiate: deep clone (see Serializer), then Awake/OnEnable for the active clone.
        public static Object Instantiate(Object original)
        {
            return Serializer.Instantiate(original, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Serializer.Instantiate(original, parent);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        // Look-ups: live scene objects on active GameObjects (prefab assets are not found).
        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)Engine.FindFirst(typeof(T));
        }

        public static Object FindObjectOfType(Type type)
        {
            return Engine.FindFirst(type);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<Object> found = Engine.FindAll(typeof(T), true);
            T[] result = new T[found.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }
    }
}
