// Unity engine stand-in: the player loop. It keeps the scene's objects, runs their lifecycle,
// coroutines and async continuations frame by frame, clones objects and loads scenes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        internal const int DontDestroyHandle = -1;
        internal static readonly List<Transform> SceneRoots = new();
        private static readonly List<Transform> DontDestroyRoots = new();
        private static readonly List<Transform> AssetRoots = new();
        internal static readonly List<Object> Assets = new();
        internal static readonly Dictionary<string, GameObject> Prefabs = new();
        internal static readonly Dictionary<string, (string Path, Action Build)> Scenes = new();
        private static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly HashSet<Object> PendingDestroy = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        internal static MainThreadContext Context = new();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _lastFrame;
        private static int _suppressed;
        private static string _pendingScene;
        private static AsyncOperation _pendingOperation;
        internal static bool CreatingAssets;
        internal static int CurrentHandle;
        internal static string CurrentSceneName = "";
        internal static string CurrentScenePath = "";
        internal static bool QuitRequested;
        private static List<Assembly> GameAssemblies = new();

        /// <summary>Clears every object and queue, as a fresh start of the player.</summary>
        internal static void Reset()
        {
            foreach (var root in SceneRoots.Concat(DontDestroyRoots).ToList()) DestroyNow(root.gameObject);
            SceneRoots.Clear();
            DontDestroyRoots.Clear();
            PendingDestroy.Clear();
            Coroutines.Clear();
            Behaviours.Clear();
            // Continuations of the run before stay behind with their old context and never run.
            Context = new MainThreadContext();
            _pendingScene = null;
            _pendingOperation = null;
            QuitRequested = false;
            Time.timeScale = 1f;
            Input.Clear();
            _lastFrame = Clock.Elapsed.TotalSeconds;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies, as at start.</summary>
        internal static void RunInitializers(IEnumerable<Assembly> assemblies, bool afterSceneLoad)
        {
            GameAssemblies = assemblies.ToList();
            var methods = GameAssemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (Method: m, Attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.Attribute != null && (x.Attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == afterSceneLoad)
                .OrderByDescending(x => (int)x.Attribute.loadType);
            foreach (var (method, _) in methods) method.Invoke(null, null);
        }

        /// <summary>Objects created inside build become assets: outside every scene, never awake.</summary>
        internal static GameObject BuildAsset(Func<GameObject> build)
        {
            CreatingAssets = true;
            try { return build(); }
            finally { CreatingAssets = false; }
        }

        internal static List<Transform> RootTransforms(GameObject go) =>
            go.IsAsset ? AssetRoots : go.SceneHandle == DontDestroyHandle ? DontDestroyRoots : SceneRoots;

        internal static void AddRoot(GameObject go)
        {
            if (!go.IsAsset && go.SceneHandle == 0) go.SceneHandle = CurrentHandle;
            RootTransforms(go).Add(go.Transform);
        }

        internal static void Detach(Transform t)
        {
            if (t.Parent != null) t.Parent.Children.Remove(t);
            else RootTransforms(t.gameObject).Remove(t);
            t.Parent = null;
        }

        internal static void MoveToSceneOf(GameObject go, GameObject other)
        {
            foreach (var g in Tree(go, true))
            {
                g.SceneHandle = other.SceneHandle;
                g.IsAsset = other.IsAsset;
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object is passed over with no message; Unity logs a warning that
            // DontDestroyOnLoad only works for root objects.
            if (go == null || go.Transform.Parent != null) return;
            Detach(go.Transform);
            foreach (var g in Tree(go, true)) g.SceneHandle = DontDestroyHandle;
            DontDestroyRoots.Add(go.Transform);
        }

        internal static Scene SceneOf(GameObject go) =>
            go.IsAsset || go.Destroyed ? default : new Scene(go.SceneHandle);

        internal static bool IsLoaded(int handle) => handle != 0 && (handle == CurrentHandle || handle == DontDestroyHandle);

        internal static IEnumerable<GameObject> Tree(GameObject root, bool includeInactive)
        {
            if (!includeInactive && !root.activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(root.Transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!includeInactive && !t.gameObject.ActiveSelf) continue;
                yield return t.gameObject;
                for (var i = t.Children.Count - 1; i >= 0; i--) stack.Push(t.Children[i]);
            }
        }

        internal static IEnumerable<GameObject> SceneObjects(bool includeInactive) =>
            SceneRoots.Concat(DontDestroyRoots).ToList().SelectMany(r => Tree(r.gameObject, includeInactive));

        internal static IEnumerable<Component> SceneComponents(bool includeInactive) =>
            SceneObjects(includeInactive).SelectMany(g => g.Components.ToList());

        internal static GameObject FindActive(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                var root = SceneRoots.Concat(DontDestroyRoots).FirstOrDefault(r => r.name == parts[0]);
                var t = root == null ? null : parts.Length == 1 ? root : root.Find(parts[1]);
                return t != null && t.gameObject.activeInHierarchy ? t.gameObject : null;
            }
            return SceneObjects(false).FirstOrDefault(g => g.name == name);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && go.Transform is not RectTransform) ConvertToRect(go);
                return go.Transform;
            }

            foreach (var required in type.GetCustomAttributes<RequireComponent>(true).SelectMany(a => a.Types))
                if (go.GetComponent(required) == null) AddComponent(go, required);

            var component = (Component)Activator.CreateInstance(type, true);
            component.GameObjectRef = go;
            go.Components.Add(component);
            Refresh(component);
            return component;
        }

        private static void ConvertToRect(GameObject go)
        {
            var old = go.Transform;
            var rect = new RectTransform
            {
                GameObjectRef = go, Parent = old.Parent,
                localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale
            };
            rect.Children.AddRange(old.Children);
            foreach (var child in rect.Children) child.Parent = rect;
            var siblings = old.Parent != null ? old.Parent.Children : RootTransforms(go);
            siblings[siblings.IndexOf(old)] = rect;
            go.Components[0] = rect;
            go.Transform = rect;
        }

        /// <summary>Brings a behaviour's Awake, OnEnable and OnDisable in step with its object's state.</summary>
        internal static void Refresh(Component component)
        {
            if (component is not MonoBehaviour mb || mb.Destroyed || _suppressed > 0 || mb.gameObject.IsAsset) return;
            var active = mb.gameObject.activeInHierarchy;
            if (active && !mb.Awoken)
            {
                mb.Awoken = true;
                Behaviours.Add(mb);
                Call(mb, "Awake");
                if (mb.Destroyed) return;
                active = mb.gameObject.activeInHierarchy;
            }

            var live = active && mb.enabled;
            if (live && !mb.EnableCalled)
            {
                mb.EnableCalled = true;
                Call(mb, "OnEnable");
            }
            else if (!live && mb.EnableCalled)
            {
                mb.EnableCalled = false;
                Call(mb, "OnDisable");
            }

            if (!active) StopAllCoroutines(mb);
        }

        internal static void RefreshTree(GameObject root)
        {
            foreach (var go in Tree(root, true).ToList())
            foreach (var component in go.Components.ToList())
                Refresh(component);
        }

        internal static object Call(MonoBehaviour mb, string method)
        {
            var type = mb.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }

            if (info == null) return null;
            try
            {
                var result = info.Invoke(mb, null);
                if (result is IEnumerator routine) StartCoroutine(mb, routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // ---- Instantiate ----

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                Assets.Add(copy);
                return (T)(Object)copy;
            }

            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            _suppressed++;
            GameObject clone;
            var creatingAssets = CreatingAssets;
            CreatingAssets = false;
            try
            {
                clone = CloneNode(source, null, map);
                clone.name = source.name + "(Clone)";
                foreach (var pair in map.Where(p => p.Key is GameObject).ToList())
                {
                    var from = (GameObject)pair.Key;
                    var to = (GameObject)pair.Value;
                    foreach (var component in from.Components.Skip(1))
                    {
                        var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                        copy.GameObjectRef = to;
                        to.Components.Add(copy);
                        map[component] = copy;
                    }
                }

                foreach (var pair in map.Where(p => p.Key is Component and not Transform))
                    CopyFields(pair.Key, pair.Value, map);

                if (parent != null)
                {
                    var world = (source.Transform.position, source.Transform.rotation);
                    Detach(clone.Transform);
                    clone.Transform.Parent = parent;
                    parent.Children.Add(clone.Transform);
                    MoveToSceneOf(clone, parent.gameObject);
                    // Only position and rotation are kept in world space; the clone keeps the
                    // source's local scale under the new parent, while Unity also adjusts the
                    // scale so the world scale stays the same.
                    if (worldPositionStays) (clone.Transform.position, clone.Transform.rotation) = world;
                }
                else
                {
                    clone.Transform.localPosition = source.Transform.position;
                    clone.Transform.localRotation = source.Transform.rotation;
                    clone.Transform.localScale = source.Transform.lossyScale;
                }
            }
            finally
            {
                _suppressed--;
                CreatingAssets = creatingAssets;
            }

            RefreshTree(clone);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        private static GameObject CloneNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = source.Transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            go.ActiveSelf = source.ActiveSelf;
            go.tag = source.tag;
            go.layer = source.layer;
            var (from, to) = (source.Transform, go.Transform);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform fr && to is RectTransform tr)
            {
                tr.sizeDelta = fr.sizeDelta;
                tr.pivot = fr.pivot;
            }

            map[source] = go;
            map[from] = to;
            if (parent != null)
            {
                Detach(to);
                to.Parent = parent;
                parent.Children.Add(to);
            }

            foreach (var child in from.Children) CloneNode(child.gameObject, to, map);
            return go;
        }

        /// <summary>
        /// Copies what Unity serializes: the public and [SerializeField] fields of a script, every
        /// field of an engine component, with references inside the copied hierarchy pointed at
        /// their clones.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            var engineType = from.GetType().Assembly == typeof(Object).Assembly;
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) &&
                                         t != typeof(Component) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (!engineType && (field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))) ||
                                        !IsSerializable(field.FieldType))) continue;
                    // An instance of a [Serializable] class, or a Dictionary, comes back from
                    // Remap unchanged, whether it sits in the field directly or inside an array or
                    // list, so the clone shares that object with the original; Unity gives the
                    // clone its own copy of a serializable class and does not serialize a
                    // Dictionary at all.
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }

            if (from is Behaviour b && to is Behaviour c) c.SetEnabledSilently(b.enabled);
        }

        /// <summary>
        /// What Unity serializes in a script: values, Unity objects, events, arrays and lists, and
        /// [Serializable] classes; a field of another class keeps the clone's own instance.
        /// </summary>
        private static bool IsSerializable(Type type) =>
            type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
            typeof(UnityEventBase).IsAssignableFrom(type) || type.IsArray || type.IsSerializable ||
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var clone) ? clone : o;
                case UnityEventBase e:
                    return e.Copy();
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < array.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(Remap(item, map));
                    return copy;
                default:
                    return value;
            }
        }

        // ---- Destroy ----

        internal static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject { IsAsset: true } || obj is Component { gameObject.IsAsset: true })
            {
                Debug.LogError("Destroying assets is not permitted to avoid data loss.");
                return;
            }

            PendingDestroy.Add(obj);
        }

        private static void ProcessDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                var tree = Tree(go, true).ToList();
                var scripts = tree.SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
                foreach (var mb in scripts.Where(mb => mb.EnableCalled))
                {
                    mb.EnableCalled = false;
                    Call(mb, "OnDisable");
                }

                foreach (var mb in scripts.Where(mb => mb.Awoken)) Call(mb, "OnDestroy");
                foreach (var g in tree)
                {
                    foreach (var c in g.Components) Kill(c);
                    g.Destroyed = true;
                }

                Detach(go.Transform);
            }
            else if (obj is Component component and not Transform)
            {
                if (component is MonoBehaviour mb)
                {
                    if (mb.EnableCalled)
                    {
                        mb.EnableCalled = false;
                        Call(mb, "OnDisable");
                    }

                    if (mb.Awoken) Call(mb, "OnDestroy");
                }

                Kill(component);
                component.gameObject?.Components.Remove(component);
            }
            else
            {
                obj.Destroyed = true;
            }
        }

        private static void Kill(Component c)
        {
            c.Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                Behaviours.Remove(mb);
                StopAllCoroutines(mb);
            }
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }

            var coroutine = new Coroutine { Owner = owner };
            coroutine.Stack.Push(routine);
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.Done = true;
            Coroutines.Remove(coroutine);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in Coroutines.Where(c => c.Owner == (object)owner).ToList()) StopCoroutine(c);
        }

        private static void Step(Coroutine c)
        {
            while (!c.Done)
            {
                var top = c.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    StopCoroutine(c);
                    return;
                }

                if (c.Done) return;
                if (!moved)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) StopCoroutine(c);
                    continue;
                }

                if (top.Current is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }

                c.Waiting = top.Current;
                c.StepFrame = Time.frameCount;
                if (c.Waiting is WaitForSeconds w) c.ResumeAt = Time.time + w.Seconds;
                return;
            }
        }

        private static bool Ready(Coroutine c, bool endOfFrame) => c.Waiting switch
        {
            WaitForEndOfFrame => endOfFrame,
            _ when endOfFrame => false,
            WaitForSeconds => Time.time >= c.ResumeAt,
            Coroutine other => other.Done,
            CustomYieldInstruction custom => !custom.keepWaiting,
            AsyncOperation operation => operation.isDone,
            _ => c.StepFrame < Time.frameCount
        };

        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in Coroutines.ToList())
            {
                if (c.Done || !Ready(c, endOfFrame)) continue;
                Step(c);
            }
        }

        // ---- Frame loop ----

        /// <summary>One frame of the player loop, timed by the real clock.</summary>
        internal static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            var now = Clock.Elapsed.TotalSeconds;
            // Each frame's step is capped at 0.1 s, while Unity's default Time.maximumDeltaTime is
            // a third of a second; a 0.5 s stall thus advances time by only 0.1 here.
            var delta = (float)Math.Min(now - _lastFrame, 0.1);
            _lastFrame = now;
            Time.Advance(delta);
            Input.BeginFrame();

            foreach (var mb in Behaviours.ToList().Where(mb => mb.EnableCalled && !mb.Started))
            {
                mb.Started = true;
                Call(mb, "Start");
            }

            foreach (var mb in Behaviours.ToList().Where(mb => mb.EnableCalled && mb.Started)) Call(mb, "Update");
            StepCoroutines(false);
            Context.Drain();
            foreach (var mb in Behaviours.ToList().Where(mb => mb.EnableCalled && mb.Started)) Call(mb, "LateUpdate");
            StepCoroutines(true);
            ProcessDestroys();
            if (_pendingScene != null) LoadSceneNow();
            Input.EndFrame();
        }

        internal static AsyncOperation RequestScene(string nameOrPath)
        {
            var key = Scenes.Keys.FirstOrDefault(k => k == nameOrPath || Scenes[k].Path == nameOrPath);
            if (key == null)
            {
                Debug.LogError($"Scene '{nameOrPath}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }

            _pendingScene = key;
            return _pendingOperation = new AsyncOperation();
        }

        private static void LoadSceneNow()
        {
            var name = _pendingScene;
            var operation = _pendingOperation;
            _pendingScene = null;
            foreach (var root in SceneRoots.ToList()) DestroyNow(root.gameObject);
            SceneRoots.Clear();
            var firstLoad = CurrentHandle == 0;
            CurrentHandle++;
            CurrentSceneName = name;
            CurrentScenePath = Scenes[name].Path;
            _suppressed++;
            try
            {
                Scenes[name].Build();
            }
            finally
            {
                _suppressed--;
            }

            // Every script of the new scene is awake before any is enabled, so OnEnable may rely on
            // the instances that other scripts set up in Awake.
            foreach (var mb in SceneObjects(false).SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList())
            {
                if (mb.Awoken || mb.Destroyed || !mb.gameObject.activeInHierarchy) continue;
                mb.Awoken = true;
                Behaviours.Add(mb);
                Call(mb, "Awake");
            }

            // Unity instead calls each script's OnEnable right after that script's own Awake, so
            // in Unity an OnEnable can run before the Awake of an object that comes later.
            foreach (var root in SceneRoots.ToList()) RefreshTree(root.gameObject);
            if (operation != null) operation.isDone = true;
            if (firstLoad) RunInitializers(GameAssemblies, true);
        }
    }

    /// <summary>Posts async continuations to the main loop, as Unity's synchronization context does.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
            {
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
