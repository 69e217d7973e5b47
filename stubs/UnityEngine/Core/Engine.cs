// Stand-in for the Unity player's internals: object registry, lifecycle calls and the player loop (not Unity API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Lifecycle methods and messages of one script type, found once by reflection.
    internal sealed class ScriptInfo
    {
        internal MethodInfo awake;
        internal MethodInfo onEnable;
        internal MethodInfo start;
        internal MethodInfo fixedUpdate;
        internal MethodInfo update;
        internal MethodInfo lateUpdate;
        internal MethodInfo onDisable;
        internal MethodInfo onDestroy;
        internal MethodInfo onApplicationQuit;
        internal readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
    }

    internal static class Engine
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static int lastId;

        // Live objects: scene objects in creation order, prefab assets apart, components by exact type.
        static readonly List<GameObject> sceneObjects = new List<GameObject>();
        static readonly List<GameObject> prefabObjects = new List<GameObject>();
        static readonly Dictionary<Type, List<Component>> byType = new Dictionary<Type, List<Component>>();
        static readonly List<Type> componentTypes = new List<Type>();
        static readonly Dictionary<Type, List<Component>[]> queryCache = new Dictionary<Type, List<Component>[]>();
        static readonly Dictionary<Type, ScriptInfo> scriptInfos = new Dictionary<Type, ScriptInfo>();
        static readonly Dictionary<Type, Type[]> requiredTypes = new Dictionary<Type, Type[]>();

        // Player loop state.
        static readonly List<MonoBehaviour> fixedList = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> updateList = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> lateList = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> waitingStart = new List<MonoBehaviour>();
        static readonly List<Component> pendingAwake = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> destroyQueue = new List<KeyValuePair<Object, double>>();
        static int deferDepth;
        static int phase;
        static double fixedAccumulator;
        static bool listsDirty;
        static bool inFrame;
        internal static int prefabDepth;
        internal static bool quitRequested;
        static bool quitDone;

        internal static int NextInstanceId()
        {
            return ++lastId;
        }

        // ---- Objects and registry

        internal static SceneData CreationScene()
        {
            return prefabDepth > 0 ? null : SceneManager.CreationTarget();
        }

        internal static void ObjectCreated(GameObject go)
        {
            if (go.sceneData == null)
            {
                prefabObjects.Add(go);
                return;
            }
            sceneObjects.Add(go);
            Register(go.tr);
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            for (int i = 0; i < sceneObjects.Count; i++)
            {
                if (!sceneObjects[i].destroyed)
                {
                    yield return sceneObjects[i];
                }
            }
        }

        static void Register(Component c)
        {
            Type t = c.GetType();
            List<Component> list;
            if (!byType.TryGetValue(t, out list))
            {
                list = new List<Component>();
                byType[t] = list;
                componentTypes.Add(t);
                queryCache.Clear();
            }
            list.Add(c);
        }

        static List<Component>[] Buckets(Type query)
        {
            List<Component>[] buckets;
            if (!queryCache.TryGetValue(query, out buckets))
            {
                List<List<Component>> found = new List<List<Component>>();
                foreach (Type t in componentTypes)
                {
                    if (query.IsAssignableFrom(t))
                    {
                        found.Add(byType[t]);
                    }
                }
                buckets = found.ToArray();
                queryCache[query] = buckets;
            }
            return buckets;
        }

        // First live component of the type on an active object, in creation order.
        internal static Object FindFirst(Type type)
        {
            Component best = null;
            foreach (List<Component> bucket in Buckets(type))
            {
                for (int i = 0; i < bucket.Count; i++)
                {
                    Component c = bucket[i];
                    if (!c.destroyed && c.go.activeHier)
                    {
                        if (best == null || c.instanceId < best.instanceId)
                        {
                            best = c;
                        }
                        break;
                    }
                }
            }
            return best;
        }

        internal static List<Object> FindAll(Type type, bool activeOnly)
        {
            List<Object> result = new List<Object>();
            List<Component>[] buckets = Buckets(type);
            foreach (List<Component> bucket in buckets)
            {
                for (int i = 0; i < bucket.Count; i++)
                {
                    Component c = bucket[i];
                    if (!c.destroyed && (!activeOnly || c.go.activeHier))
                    {
                        result.Add(c);
                    }
                }
            }
            if (buckets.Length > 1)
            {
                result.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            }
            return result;
        }

        internal static Type[] Required(Type type)
        {
            Type[] types;
            if (!requiredTypes.TryGetValue(type, out types))
            {
                List<Type> list = new List<Type>();
                foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (!list.Contains(r.m_Type0))
                    {
                        list.Add(r.m_Type0);
                    }
                }
                types = list.ToArray();
                requiredTypes[type] = types;
            }
            return types;
        }

        internal static void TransformReplaced(GameObject go)
        {
            listsDirty = true;
            if (go.sceneData != null)
            {
                Register(go.tr);
            }
        }

        // ---- Lifecycle

        internal static ScriptInfo Info(Type type)
        {
            ScriptInfo info;
            if (!scriptInfos.TryGetValue(type, out info))
            {
                info = new ScriptInfo
                {
                    awake = FindMethod(type, "Awake"),
                    onEnable = FindMethod(type, "OnEnable"),
                    start = FindMethod(type, "Start"),
                    fixedUpdate = FindMethod(type, "FixedUpdate"),
                    update = FindMethod(type, "Update"),
                    lateUpdate = FindMethod(type, "LateUpdate"),
                    onDisable = FindMethod(type, "OnDisable"),
                    onDestroy = FindMethod(type, "OnDestroy"),
                    onApplicationQuit = FindMethod(type, "OnApplicationQuit")
                };
                scriptInfos[type] = info;
            }
            return info;
        }

        static bool IsEngineBase(Type t)
        {
            return t == null || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Behaviour)
                || t == typeof(Component) || t == typeof(Object) || t == typeof(object);
        }

        // The most derived parameterless method of that name, private or inherited.
        static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        // A message receiver: the most derived method of that name with no parameter or one.
        static MethodInfo FindMessage(ScriptInfo info, Type type, string name)
        {
            MethodInfo found;
            if (info.messages.TryGetValue(name, out found))
            {
                return found;
            }
            for (Type t = type; found == null && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Declared))
                {
                    if (m.Name == name && m.GetParameters().Length <= 1)
                    {
                        found = m;
                        break;
                    }
                }
            }
            info.messages[name] = found;
            return found;
        }

        static void Report(Exception e)
        {
            TargetInvocationException tie = e as TargetInvocationException;
            Debug.LogException(tie != null && tie.InnerException != null ? tie.InnerException : e);
        }

        static object Call(object target, MethodInfo method)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (Exception e)
            {
                Report(e);
                return null;
            }
        }

        static Action MakeAction(MonoBehaviour mb, MethodInfo m)
        {
            if (m.ReturnType == typeof(void))
            {
                return (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
            }
            return () => m.Invoke(mb, null);
        }

        static void JoinLoops(MonoBehaviour mb, ScriptInfo info)
        {
            if (info.fixedUpdate != null)
            {
                mb.fixedAction = MakeAction(mb, info.fixedUpdate);
                fixedList.Add(mb);
            }
            if (info.update != null)
            {
                mb.updateAction = MakeAction(mb, info.update);
                updateList.Add(mb);
            }
            if (info.lateUpdate != null)
            {
                mb.lateAction = MakeAction(mb, info.lateUpdate);
                lateList.Add(mb);
            }
        }

        // Awake once (the object is active), then OnEnable if enabled; Start is queued for the loop.
        static void Activate(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.go.sceneData == null)
            {
                return;
            }
            ScriptInfo info = Info(mb.GetType());
            if (!mb.awoken)
            {
                mb.awoken = true;
                JoinLoops(mb, info);
                Call(mb, info.awake);
                if (mb.destroyed || !mb.go.activeHier)
                {
                    return;
                }
            }
            if (mb.enabledFlag && !mb.enableCalled)
            {
                mb.enableCalled = true;
                if (!mb.started && !mb.startQueued)
                {
                    mb.startQueued = true;
                    pendingStart.Add(mb);
                }
                Call(mb, info.onEnable);
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.enableCalled)
            {
                mb.enableCalled = false;
                Call(mb, Info(mb.GetType()).onDisable);
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.go.sceneData == null)
            {
                return;
            }
            Register(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb == null)
            {
                return;
            }
            if (deferDepth > 0)
            {
                pendingAwake.Add(mb);
            }
            else if (mb.go.activeHier)
            {
                Activate(mb);
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.go == null || !mb.awoken || mb.destroyed)
            {
                return;
            }
            if (!mb.enabledFlag)
            {
                Deactivate(mb);
            }
            else if (mb.go.activeHier)
            {
                if (deferDepth > 0)
                {
                    pendingAwake.Add(mb);
                }
                else
                {
                    Activate(mb);
                }
            }
        }

        internal static void InitScriptable(ScriptableObject so)
        {
            ScriptInfo info = Info(so.GetType());
            Call(so, info.awake);
            so.enableCalled = true;
            Call(so, info.onEnable);
        }

        // While a scene builder or an Instantiate runs, Awake/OnEnable wait until the whole thing exists.
        internal static void BeginDefer()
        {
            deferDepth++;
        }

        internal static void EndDefer()
        {
            if (--deferDepth > 0)
            {
                return;
            }
            while (pendingAwake.Count > 0)
            {
                Component[] batch = pendingAwake.ToArray();
                pendingAwake.Clear();
                foreach (Component c in batch)
                {
                    if (!c.destroyed && c.go.activeHier)
                    {
                        Activate((MonoBehaviour)c);
                    }
                }
            }
        }

        internal static void ParentChanged(GameObject go)
        {
            Transform parent = go.tr.parentTr;
            if (parent != null && go.sceneData != null && parent.go.sceneData != null && parent.go.sceneData != go.sceneData)
            {
                MoveToScene(go, parent.go.sceneData);
            }
            RefreshActive(go);
        }

        internal static void MoveToScene(GameObject go, SceneData scene)
        {
            go.sceneData = scene;
            foreach (Transform child in go.tr.children)
            {
                MoveToScene(child.go, scene);
            }
        }

        // Recomputes activeInHierarchy below go and sends Awake/OnEnable or OnDisable where it changed.
        internal static void RefreshActive(GameObject go)
        {
            Transform parent = go.tr.parentTr;
            List<GameObject> changed = new List<GameObject>();
            CollectActiveChanges(go, parent == null || parent.go.activeHier, changed);
            if (go.sceneData == null)
            {
                return;
            }
            foreach (GameObject g in changed)
            {
                bool active = g.activeHier;
                foreach (Component c in g.components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || g.destroyed || g.activeHier != active)
                    {
                        continue;
                    }
                    if (!active)
                    {
                        Deactivate(mb);
                        StopCoroutines(mb);
                    }
                    else if (deferDepth > 0)
                    {
                        pendingAwake.Add(mb);
                    }
                    else
                    {
                        Activate(mb);
                    }
                }
            }
        }

        static void CollectActiveChanges(GameObject go, bool parentActive, List<GameObject> changed)
        {
            bool now = parentActive && go.activeSelfFlag;
            if (now == go.activeHier)
            {
                return;
            }
            go.activeHier = now;
            changed.Add(go);
            foreach (Transform child in go.tr.children)
            {
                CollectActiveChanges(child.go, now, changed);
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component)
            {
                go = ((Component)target).go;
            }
            if (go == null || go.destroyed || go.sceneData == null)
            {
                return;
            }
            if (go.tr.parentTr != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            MoveToScene(go, SceneManager.DontDestroyScene());
        }

        // ---- Messages

        internal static void SendMessage(GameObject go, string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (go.activeHier && !go.destroyed)
            {
                foreach (Component c in go.components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || mb.destroyed)
                    {
                        continue;
                    }
                    MethodInfo m = FindMessage(Info(mb.GetType()), mb.GetType(), methodName);
                    if (m == null)
                    {
                        continue;
                    }
                    received = true;
                    try
                    {
                        m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { value });
                    }
                    catch (Exception e)
                    {
                        Report(e);
                    }
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        // ---- Destruction

        internal static void QueueDestroy(Object obj, float t)
        {
            destroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.timeD + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            Component c = obj as Component;
            if (c != null)
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null)
                {
                    Deactivate(mb);
                    StopCoroutines(mb);
                    if (mb.awoken)
                    {
                        Call(mb, Info(mb.GetType()).onDestroy);
                    }
                }
                c.destroyed = true;
                c.go.components.Remove(c);
                listsDirty = true;
                return;
            }
            ScriptableObject so = obj as ScriptableObject;
            if (so != null)
            {
                ScriptInfo info = Info(so.GetType());
                if (so.enableCalled)
                {
                    so.enableCalled = false;
                    Call(so, info.onDisable);
                }
                Call(so, info.onDestroy);
            }
            obj.destroyed = true;
        }

        // OnDisable for the whole hierarchy, then OnDestroy, then everything is gone.
        static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = new List<GameObject>();
            CollectTree(root, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour)
                    {
                        Deactivate((MonoBehaviour)c);
                    }
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.destroyed)
                    {
                        StopCoroutines(mb);
                        if (mb.awoken)
                        {
                            Call(mb, Info(mb.GetType()).onDestroy);
                        }
                    }
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components)
                {
                    c.destroyed = true;
                }
                g.destroyed = true;
            }
            Transform parent = root.tr.parentTr;
            if (parent != null)
            {
                parent.children.Remove(root.tr);
            }
            listsDirty = true;
        }

        static void CollectTree(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.tr.children)
            {
                CollectTree(child.go, all);
            }
        }

        internal static void ProcessDestroyQueue()
        {
            if (destroyQueue.Count == 0)
            {
                return;
            }
            List<Object> due = new List<Object>();
            destroyQueue.RemoveAll(e =>
            {
                if (e.Value > Time.timeD)
                {
                    return false;
                }
                due.Add(e.Key);
                return true;
            });
            foreach (Object o in due)
            {
                DestroyNow(o);
            }
        }

        // Destroys the root objects of one scene (scene unload) with their callbacks.
        internal static void DestroyScene(SceneData scene)
        {
            foreach (GameObject go in sceneObjects.ToArray())
            {
                if (!go.destroyed && go.sceneData == scene && go.tr.parentTr == null)
                {
                    DestroyNow(go);
                }
            }
        }

        internal static void MoveScene(SceneData from, SceneData to)
        {
            foreach (GameObject go in sceneObjects)
            {
                if (go.sceneData == from)
                {
                    go.sceneData = to;
                }
            }
        }

        internal static List<GameObject> Roots(SceneData scene)
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in LiveObjects())
            {
                if (go.sceneData == scene && go.tr.parentTr == null)
                {
                    roots.Add(go);
                }
            }
            return roots;
        }

        // ---- Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!mb.go.activeHier)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(mb, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines)
            {
                if (ReferenceEquals(co.owner, owner))
                {
                    co.done = true;
                }
            }
        }

        // Runs the coroutine until its next yield and records what it waits for.
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    co.done = true;
                    return;
                }
                if (co.done)
                {
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                    }
                    continue;
                }
                object y = top.Current;
                co.waitObject = y;
                co.yieldFrame = Time.frameCount;
                co.yieldPhase = phase;
                co.wait = Coroutine.Wait.Frame;
                if (y is WaitForSeconds)
                {
                    co.wait = Coroutine.Wait.Seconds;
                    co.until = (Time.inFixedStep ? Time.fixedTimeD : Time.timeD) + ((WaitForSeconds)y).seconds;
                }
                else if (y is WaitForFixedUpdate)
                {
                    co.wait = Coroutine.Wait.FixedUpdate;
                }
                else if (y is WaitForEndOfFrame)
                {
                    co.wait = Coroutine.Wait.EndOfFrame;
                }
                else if (y is Coroutine)
                {
                    co.wait = Coroutine.Wait.Routine;
                }
                else if (y is AsyncOperation)
                {
                    co.wait = Coroutine.Wait.Operation;
                }
                else if (y is CustomYieldInstruction)
                {
                    co.wait = Coroutine.Wait.Custom;
                    bool unused = ((CustomYieldInstruction)y).keepWaiting;
                }
                else if (y is IEnumerator)
                {
                    co.stack.Push((IEnumerator)y);
                    continue;
                }
                return;
            }
        }

        // A coroutine waiting on this one (yield return StartCoroutine(...)) resumes at once.
        static void Finish(Coroutine co)
        {
            co.done = true;
            for (int i = 0; i < coroutines.Count; i++)
            {
                Coroutine waiting = coroutines[i];
                if (!waiting.done && waiting.wait == Coroutine.Wait.Routine && ReferenceEquals(waiting.waitObject, co))
                {
                    Step(waiting);
                }
            }
        }

        // Resumes the coroutines whose wait ended; only those that yielded before this phase began.
        static void RunCoroutines(Coroutine.Wait kind)
        {
            int current = ++phase;
            int n = coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                Coroutine co = coroutines[i];
                if (co.done || co.yieldPhase >= current)
                {
                    continue;
                }
                if (co.owner.destroyed)
                {
                    co.done = true;
                    continue;
                }
                bool ready;
                bool nextFrame = Time.frameCount > co.yieldFrame;
                switch (co.wait)
                {
                    case Coroutine.Wait.FixedUpdate:
                    case Coroutine.Wait.EndOfFrame:
                        ready = co.wait == kind;
                        break;
                    case Coroutine.Wait.Seconds:
                        ready = kind == Coroutine.Wait.Frame && nextFrame && Time.timeD >= co.until;
                        break;
                    case Coroutine.Wait.Custom:
                        ready = kind == Coroutine.Wait.Frame && nextFrame && !((CustomYieldInstruction)co.waitObject).keepWaiting;
                        break;
                    case Coroutine.Wait.Operation:
                        ready = kind == Coroutine.Wait.Frame && ((AsyncOperation)co.waitObject).isDone;
                        break;
                    case Coroutine.Wait.Routine:
                        ready = kind == Coroutine.Wait.Frame && ((Coroutine)co.waitObject).done;
                        break;
                    default:
                        ready = kind == Coroutine.Wait.Frame && nextFrame;
                        break;
                }
                if (ready)
                {
                    Step(co);
                }
            }
        }

        // ---- Player loop

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                MonoBehaviour[] batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.destroyed)
                    {
                        continue;
                    }
                    if (!mb.enableCalled)
                    {
                        waitingStart.Add(mb);
                        continue;
                    }
                    mb.started = true;
                    mb.startQueued = false;
                    IEnumerator routine = Call(mb, Info(mb.GetType()).start) as IEnumerator;
                    if (routine != null && !mb.destroyed && mb.go.activeHier)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
            pendingStart.AddRange(waitingStart);
            waitingStart.Clear();
        }

        static void RunLoop(List<MonoBehaviour> list, int which)
        {
            for (int i = 0, n = list.Count; i < n; i++)
            {
                MonoBehaviour mb = list[i];
                if (mb.destroyed || !mb.started || !mb.enableCalled)
                {
                    continue;
                }
                try
                {
                    (which == 0 ? mb.fixedAction : which == 1 ? mb.updateAction : mb.lateAction)();
                }
                catch (Exception e)
                {
                    Report(e);
                }
            }
        }

        internal static void Frame(float dt)
        {
            inFrame = true;
            try
            {
                Input.BeginFrame();
                Time.frameCount++;
                Time.unscaledDelta = dt;
                Time.unscaledTimeD += dt;
                Time.frameDelta = dt * Time.timeScale;
                Time.timeD += Time.frameDelta;
                fixedAccumulator += Time.frameDelta;
                while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
                {
                    float step = Time.fixedDeltaTime;
                    fixedAccumulator -= step;
                    Time.fixedTimeD += step;
                    Time.inFixedStep = true;
                    RunStarts();
                    RunLoop(fixedList, 0);
                    Physics.Simulate(step);
                    RunCoroutines(Coroutine.Wait.FixedUpdate);
                    Time.inFixedStep = false;
                }
                RunStarts();
                RunLoop(updateList, 1);
                RunCoroutines(Coroutine.Wait.Frame);
                RunLoop(lateList, 2);
                RunCoroutines(Coroutine.Wait.EndOfFrame);
                ProcessDestroyQueue();
                SceneManager.ProcessOperations();
            }
            finally
            {
                inFrame = false;
                Time.inFixedStep = false;
            }
            if (quitRequested && !quitDone)
            {
                Quit();
            }
            Compact();
        }

        static void Compact()
        {
            coroutines.RemoveAll(co => co.done);
            if (!listsDirty)
            {
                return;
            }
            listsDirty = false;
            fixedList.RemoveAll(mb => mb.destroyed);
            updateList.RemoveAll(mb => mb.destroyed);
            lateList.RemoveAll(mb => mb.destroyed);
            sceneObjects.RemoveAll(go => go.destroyed);
            prefabObjects.RemoveAll(go => go.destroyed);
            foreach (List<Component> bucket in byType.Values)
            {
                bucket.RemoveAll(c => c.destroyed);
            }
        }

        // ---- Quit

        internal static void RequestQuit()
        {
            quitRequested = true;
            if (!inFrame && !quitDone)
            {
                Quit();
            }
        }

        // OnApplicationQuit for every script, then every scene object is destroyed.
        static void Quit()
        {
            quitDone = true;
            foreach (Object o in FindAll(typeof(MonoBehaviour), false))
            {
                MonoBehaviour mb = (MonoBehaviour)o;
                if (mb.awoken && !mb.destroyed)
                {
                    Call(mb, Info(mb.GetType()).onApplicationQuit);
                }
            }
            foreach (GameObject go in sceneObjects.ToArray())
            {
                if (!go.destroyed && go.tr.parentTr == null)
                {
                    DestroyNow(go);
                }
            }
        }
    }
}
