// Stand-in for UnityEngine's GameObject and SendMessageOptions (Unity engine is not rebuilt; see README).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    // An object in a scene (or a prefab asset when scene is null): components, active state, layer, tag.
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>(4);
        internal Transform tr;
        internal bool activeSelfFlag = true;
        internal bool activeHier = true;
        internal SceneData sceneData;
        string tagValue = "Untagged";
        int layerValue;

        public GameObject(string name)
        {
            objectName = name;
            sceneData = Engine.CreationScene();
            tr = new Transform();
            Attach(tr);
            Engine.ObjectCreated(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public Transform transform
        {
            get { return tr; }
        }

        public bool activeSelf
        {
            get { return activeSelfFlag; }
        }

        public bool activeInHierarchy
        {
            get { return activeHier; }
        }

        public int layer
        {
            get { return layerValue; }
            set { layerValue = value; }
        }

        public string tag
        {
            get { return tagValue; }
            set { tagValue = value; }
        }

        public bool isStatic { get; set; }

        public bool CompareTag(string tag)
        {
            return tagValue == tag;
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value)
            {
                return;
            }
            activeSelfFlag = value;
            Engine.RefreshActive(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Required components first, then the new one; the serializer rules apply before Awake.
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                return ToRectTransform();
            }
            foreach (Type required in Engine.Required(componentType))
            {
                if (!required.IsAbstract && GetComponent(required) == null)
                {
                    AddComponent(required);
                }
            }
            Component c = (Component)Serializer.New(componentType);
            Attach(c);
            if (c is MonoBehaviour)
            {
                Serializer.Fill(c, 0);
            }
            Engine.ComponentAdded(c);
            return c;
        }

        // Unity replaces the Transform of a GameObject that gets a RectTransform.
        internal RectTransform ToRectTransform()
        {
            RectTransform rt = tr as RectTransform;
            if (rt != null)
            {
                return rt;
            }
            rt = new RectTransform();
            rt.TakeOver(tr);
            rt.go = this;
            components[0] = rt;
            tr.destroyed = true;
            tr = rt;
            Engine.TransformReplaced(this);
            return rt;
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (type.IsInstanceOfType(components[i]))
                {
                    return components[i];
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T found)
                {
                    result.Add(found);
                }
            }
            return result.ToArray();
        }

        // Self first, then the children depth first; inactive objects only when asked.
        // The object asked is searched even when inactive; its children only when active, unless includeInactive
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            for (int i = 0; i < tr.children.Count; i++)
            {
                GameObject child = tr.children[i].go;
                found = includeInactive || child.activeHier ? child.GetComponentInChildren<T>(includeInactive) : default(T);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeHier)
            {
                return;
            }
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T found)
                {
                    results.Add(found);
                }
            }
            for (int i = 0; i < tr.children.Count; i++)
            {
                tr.children[i].go.CollectInChildren(includeInactive, results);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        // Self first, then up the parents; inactive objects only when asked.
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parentTr)
            {
                if (includeInactive || t.go.activeHier)
                {
                    T found = t.go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default(T);
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            Engine.SendMessage(this, methodName, value, options);
        }

        // First active object with this name.
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (go.activeHier && go.objectName == name)
                {
                    return go;
                }
            }
            return null;
        }
    }
}
