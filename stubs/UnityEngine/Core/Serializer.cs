// Stand-in for Unity's serializer rules: defaults of new scripts and the deep clone of Instantiate (not Unity API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Serializer
    {
        internal enum Kind
        {
            Value,
            ObjectRef,
            Class,
            Struct,
            Array,
            List
        }

        sealed class Field
        {
            internal FieldInfo info;
            internal Kind kind;
            internal Type element;
            internal Kind elementKind;
        }

        const int MaxDepth = 7;
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly stubs = typeof(Object).Assembly;
        static readonly Dictionary<Type, Field[]> copyPlans = new Dictionary<Type, Field[]>();
        static readonly Dictionary<Type, Field[]> fillPlans = new Dictionary<Type, Field[]>();
        static readonly Dictionary<Type, Kind?> kinds = new Dictionary<Type, Kind?>();

        internal static object New(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                object o = RuntimeHelpers.GetUninitializedObject(type);
                Object uo = o as Object;
                if (!ReferenceEquals(uo, null))
                {
                    uo.instanceId = Engine.NextInstanceId();
                    uo.objectName = "";
                }
                return o;
            }
        }

        static bool IsEngineBase(Type t)
        {
            return t == null || t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(Component)
                || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        // Stand-in types and Unity structs count as Unity's built-in serializable types.
        static bool IsSerializable(Type t)
        {
            bool marked = t.IsDefined(typeof(SerializableAttribute), false);
            string ns = t.Namespace ?? "";
            if (t.Assembly == stubs || ns.StartsWith("UnityEngine", StringComparison.Ordinal))
            {
                return t.IsValueType || marked;
            }
            return marked && !ns.StartsWith("System", StringComparison.Ordinal);
        }

        static bool HasReferences(Type t)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!ft.IsValueType || (!ft.IsPrimitive && !ft.IsEnum && HasReferences(ft)))
                {
                    return true;
                }
            }
            return false;
        }

        // How a field of this type is serialized, or null when Unity does not serialize it.
        static Kind? Classify(Type t)
        {
            Kind? kind;
            if (kinds.TryGetValue(t, out kind))
            {
                return kind;
            }
            if (t.IsPrimitive || t.IsEnum || t == typeof(string))
            {
                kind = Kind.Value;
            }
            else if (typeof(Object).IsAssignableFrom(t))
            {
                kind = Kind.ObjectRef;
            }
            else if (t.IsArray)
            {
                kind = t.GetArrayRank() == 1 && IsElement(t.GetElementType()) ? Kind.Array : (Kind?)null;
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                kind = IsElement(t.GetGenericArguments()[0]) ? Kind.List : (Kind?)null;
            }
            else if (t.IsInterface || t.IsAbstract || t.IsPointer || t.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(t) || !IsSerializable(t))
            {
                kind = null;
            }
            else if (t.IsValueType)
            {
                kind = HasReferences(t) ? Kind.Struct : Kind.Value;
            }
            else
            {
                kind = Kind.Class;
            }
            kinds[t] = kind;
            return kind;
        }

        static bool IsElement(Type t)
        {
            Kind? k = Classify(t);
            return k != null && k != Kind.Array && k != Kind.List;
        }

        // Fill plan: Unity's serialized fields (public or [SerializeField], not readonly or [NonSerialized]).
        // Copy plan: the same for game classes; stand-in classes copy all their state fields (Unity's native data).
        static Field[] Plan(Type type, bool copy)
        {
            Dictionary<Type, Field[]> cache = copy ? copyPlans : fillPlans;
            Field[] plan;
            if (cache.TryGetValue(type, out plan))
            {
                return plan;
            }
            List<Field> list = new List<Field>();
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                bool allState = copy && t.Assembly == stubs;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if (!allState && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
                    {
                        continue;
                    }
                    Kind? k = Classify(f.FieldType);
                    if (k == null)
                    {
                        continue;
                    }
                    Field field = new Field { info = f, kind = k.Value };
                    if (k == Kind.Array || k == Kind.List)
                    {
                        field.element = k == Kind.Array ? f.FieldType.GetElementType() : f.FieldType.GetGenericArguments()[0];
                        field.elementKind = Classify(field.element).Value;
                    }
                    list.Add(field);
                }
            }
            plan = list.ToArray();
            cache[type] = plan;
            return plan;
        }

        // ---- Defaults on creation: null serializable classes, arrays, lists and strings get values.

        internal static void Fill(object obj, int depth)
        {
            foreach (Field f in Plan(obj.GetType(), false))
            {
                object v = f.info.GetValue(obj);
                object filled = FillValue(v, f.kind, f.info.FieldType, f.element, f.elementKind, depth);
                if (!ReferenceEquals(v, filled) || f.kind == Kind.Struct)
                {
                    f.info.SetValue(obj, filled);
                }
            }
        }

        static object FillValue(object v, Kind kind, Type type, Type element, Kind elementKind, int depth)
        {
            switch (kind)
            {
                case Kind.Value:
                    return v == null && type == typeof(string) ? "" : v;
                case Kind.Class:
                    if (depth >= MaxDepth)
                    {
                        return v;
                    }
                    if (v == null)
                    {
                        v = New(type);
                    }
                    Fill(v, depth + 1);
                    return v;
                case Kind.Struct:
                    if (depth < MaxDepth)
                    {
                        Fill(v, depth + 1);
                    }
                    return v;
                case Kind.Array:
                    Array array = (Array)v ?? Array.CreateInstance(element, 0);
                    if (NeedsElementFill(element, elementKind))
                    {
                        for (int i = 0; i < array.Length; i++)
                        {
                            array.SetValue(FillValue(array.GetValue(i), elementKind, element, null, Kind.Value, depth), i);
                        }
                    }
                    return array;
                case Kind.List:
                    IList list = (IList)v ?? (IList)Activator.CreateInstance(type);
                    if (NeedsElementFill(element, elementKind))
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            list[i] = FillValue(list[i], elementKind, element, null, Kind.Value, depth);
                        }
                    }
                    return list;
                default:
                    return v;
            }
        }

        static bool NeedsElementFill(Type element, Kind elementKind)
        {
            return elementKind == Kind.Class || elementKind == Kind.Struct || element == typeof(string);
        }

        // ---- Deep copy for Instantiate; references to objects inside the clone are remapped through map.

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (Field f in Plan(src.GetType(), true))
            {
                f.info.SetValue(dst, CopyValue(f.info.GetValue(src), f.kind, f.element, f.elementKind, map, depth));
            }
        }

        static object CopyValue(object v, Kind kind, Type element, Kind elementKind, Dictionary<object, object> map, int depth)
        {
            if (v == null)
            {
                return null;
            }
            switch (kind)
            {
                case Kind.ObjectRef:
                    object mapped;
                    return map.TryGetValue(v, out mapped) ? mapped : v;
                case Kind.Class:
                    if (depth >= MaxDepth)
                    {
                        return null;
                    }
                    object copy = New(v.GetType());
                    CopyFields(v, copy, map, depth + 1);
                    return copy;
                case Kind.Struct:
                    // v is already a boxed copy; only its reference fields need deepening.
                    foreach (Field f in Plan(v.GetType(), true))
                    {
                        if (f.kind != Kind.Value)
                        {
                            f.info.SetValue(v, CopyValue(f.info.GetValue(v), f.kind, f.element, f.elementKind, map, depth + 1));
                        }
                    }
                    return v;
                case Kind.Array:
                    Array src = (Array)v;
                    Array dst = Array.CreateInstance(element, src.Length);
                    if (elementKind == Kind.Value)
                    {
                        Array.Copy(src, dst, src.Length);
                    }
                    else
                    {
                        for (int i = 0; i < src.Length; i++)
                        {
                            dst.SetValue(CopyValue(src.GetValue(i), elementKind, null, Kind.Value, map, depth), i);
                        }
                    }
                    return dst;
                case Kind.List:
                    IList srcList = (IList)v;
                    IList dstList = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in srcList)
                    {
                        dstList.Add(CopyValue(item, elementKind, null, Kind.Value, map, depth));
                    }
                    return dstList;
                default:
                    return v;
            }
        }

        // With a parent the clone keeps the original's local pose under it, else the original's world pose.
        internal static Object Instantiate(Object original, Transform parent)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject srcRoot = original as GameObject;
            if (ReferenceEquals(srcRoot, null) && original is Component)
            {
                srcRoot = ((Component)original).go;
            }
            if (ReferenceEquals(srcRoot, null))
            {
                return CloneAsset(original, map);
            }
            List<Component> sources = new List<Component>();
            List<Component> clones = new List<Component>();
            Engine.BeginDefer();
            try
            {
                GameObject root = CloneTree(srcRoot, map, sources, clones);
                root.objectName = srcRoot.objectName + "(Clone)";
                for (int i = 0; i < sources.Count; i++)
                {
                    CopyComponent(sources[i], clones[i], map);
                }
                if (parent != null)
                {
                    root.tr.SetParent(parent, false);
                }
                else
                {
                    root.tr.SetPositionAndRotation(srcRoot.tr.position, srcRoot.tr.rotation);
                }
            }
            finally
            {
                Engine.EndDefer();
            }
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<Component> sources, List<Component> clones)
        {
            GameObject go = new GameObject(src.objectName);
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            go.hideFlags = src.hideFlags;
            RectTransform srcRect = src.tr as RectTransform;
            if (srcRect != null)
            {
                go.ToRectTransform().sizeDelta = srcRect.sizeDelta;
            }
            go.tr.localPos = src.tr.localPos;
            go.tr.localRot = src.tr.localRot;
            go.tr.localScl = src.tr.localScl;
            map[src] = go;
            map[src.tr] = go.tr;
            if (!src.activeSelfFlag)
            {
                go.SetActive(false);
            }
            foreach (Component c in src.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component copy = (Component)New(c.GetType());
                go.Attach(copy);
                Engine.ComponentAdded(copy);
                map[c] = copy;
                sources.Add(c);
                clones.Add(copy);
            }
            foreach (Transform child in src.tr.children)
            {
                CloneTree(child.go, map, sources, clones).tr.SetParent(go.tr, false);
            }
            return go;
        }

        static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            Behaviour b = src as Behaviour;
            if (b != null)
            {
                ((Behaviour)dst).enabledFlag = b.enabledFlag;
            }
            CopyFields(src, dst, map, 0);
            if (dst is MonoBehaviour)
            {
                Fill(dst, 0);
            }
        }

        static Object CloneAsset(Object original, Dictionary<object, object> map)
        {
            Object copy = (Object)New(original.GetType());
            CopyFields(original, copy, map, 0);
            copy.objectName = original.objectName + "(Clone)";
            ScriptableObject so = copy as ScriptableObject;
            if (so != null)
            {
                Fill(so, 0);
                Engine.InitScriptable(so);
            }
            return copy;
        }
    }
}
