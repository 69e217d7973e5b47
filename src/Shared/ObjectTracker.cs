using System;
using System.Collections.Generic;

namespace Shared
{
    // Service locator: one registered object per type. The last one registered wins; an object only unregisters itself.
    public static class ObjectTracker
    {
        static readonly Dictionary<Type, object> objects = new Dictionary<Type, object>();

        public static void RegisterObject<T>(T obj) where T : class
        {
            objects[typeof(T)] = obj;
        }

        public static void UnregisterObject<T>(T obj) where T : class
        {
            object current;
            if (objects.TryGetValue(typeof(T), out current) && ReferenceEquals(current, obj))
            {
                objects.Remove(typeof(T));
            }
        }

        // Looks for the object registered with this type, else for any registered object of a derived type
        public static T GetObject<T>() where T : class
        {
            object obj;
            if (objects.TryGetValue(typeof(T), out obj))
            {
                return (T)obj;
            }

            foreach (object o in objects.Values)
            {
                T found = o as T;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
