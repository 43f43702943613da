// Stand-in for the Unity player loop: the object registry, lifecycle messages (Awake/OnEnable/Start/
// FixedUpdate/Update/LateUpdate/OnDisable/OnDestroy/OnApplicationQuit), coroutines, deferred Destroy,
// scenes and the main thread. StandIn.Host is its public face; nothing here is meant for the plug-in.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class Engine
    {
        // ------------------------------------------------------------------ main thread and logging
        internal static int MainThreadId;
        internal static bool IsMainThread => MainThreadId == 0 || MainThreadId == Environment.CurrentManagedThreadId;

        /// <summary>Unity's APIs refuse other threads. Before any frame the first caller becomes the main thread.</summary>
        internal static void CheckMainThread(string api)
        {
            var id = Environment.CurrentManagedThreadId;
            if (MainThreadId == 0) { MainThreadId = id; return; }
            if (id != MainThreadId)
                throw new UnityException($"{api} can only be called from the main thread (the thread that calls StandIn.Host.Frame).");
        }

        internal static TextWriter LogWriter = Console.Out;
        private static readonly object s_logLock = new object();
        internal static void Write(string line)
        {
            lock (s_logLock)
            {
                try { LogWriter?.WriteLine(line); LogWriter?.Flush(); } catch (ObjectDisposedException) { }
            }
        }

        // ------------------------------------------------------------------ registry
        private static readonly object s_lock = new object();
        private static readonly List<Object> s_objects = new List<Object>();

        internal static void Register(Object o) { lock (s_lock) s_objects.Add(o); }
        internal static void Unregister(Object o) { lock (s_lock) s_objects.Remove(o); }

        internal static List<Object> FindObjects(Type type, bool includeInactive)
        {
            Object[] snap;
            lock (s_lock) snap = s_objects.ToArray();
            var list = new List<Object>();
            foreach (var o in snap)
            {
                if (o._destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && (c._gameObject == null || !c._gameObject.activeInHierarchy)) continue;
                }
                list.Add(o);
            }
            return list;
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(Transform t) { list.Add(t.gameObject); foreach (var c in t._children.ToArray()) Walk(c); }
            if (Object.IsAlive(root)) Walk(root.transform);
            return list;
        }

        // ------------------------------------------------------------------ messages
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static bool HasMessage(Component c, string name) =>
            c is MonoBehaviour && s_messages.GetOrAdd((c.GetType(), name), k => FindMessage(k.Item1, k.Item2)) != null;

        /// <summary>Calls a lifecycle message; an exception is logged, as Unity does, and the loop goes on.</summary>
        internal static void Send(Component c, string name)
        {
            if (!(c is MonoBehaviour mb)) return;
            var m = s_messages.GetOrAdd((c.GetType(), name), k => FindMessage(k.Item1, k.Item2));
            if (m == null) return;
            try
            {
                var result = m.Invoke(c, null);
                if (name == "Start" && result is IEnumerator e) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static void Awake(Component c)
        {
            if (c._awoken) return;
            c._awoken = true;
            Send(c, "Awake");
        }

        // ------------------------------------------------------------------ components and activation
        internal static Component AddComponent(GameObject go, Type type)
        {
            CheckMainThread("AddComponent");
            if (!Object.IsAlive(go)) throw new MissingReferenceException("The GameObject has been destroyed but you are still trying to access it.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
                throw new ArgumentException($"AddComponent asking for invalid type {type}");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform)) EnsureRectTransform(go);
                return go.transform;
            }
            // Only the first required type is added here. Unity's RequireComponent can name up to
            // three types and adds every missing one.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && go.GetComponent(rc.m_Type0) == null) AddComponent(go, rc.m_Type0);

            var c = CreateComponent(go, type);
            go._components.Add(c);
            if (go.activeInHierarchy)
            {
                Awake(c);
                if (c is Behaviour b && b._enabled && Object.IsAlive(c) && go.activeInHierarchy) Send(c, "OnEnable");
            }
            return c;
        }

        private static Component CreateComponent(GameObject go, Type type)
        {
            var prev = Component.s_pendingOwner;
            Component.s_pendingOwner = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c._gameObject = go;
                return c;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
            finally { Component.s_pendingOwner = prev; }
        }

        /// <summary>UI components need a RectTransform; the plain Transform is swapped for one, keeping its place.</summary>
        private static void EnsureRectTransform(GameObject go)
        {
            var old = go.transform;
            if (old is RectTransform) return;
            var rt = (RectTransform)CreateComponent(go, typeof(RectTransform));
            rt._localPosition = old._localPosition; rt._localRotation = old._localRotation; rt._localScale = old._localScale;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (var child in old._children) { child._parent = rt; rt._children.Add(child); }
            go._components[0] = rt;
            old._destroyed = true;
            Unregister(old);
        }

        internal static void SetActive(GameObject go, bool value)
        {
            CheckMainThread("GameObject.SetActive");
            if (!Object.IsAlive(go) || go._activeSelf == value) return;
            var before = Subtree(go).Select(g => (g, g.activeInHierarchy)).ToList();
            go._activeSelf = value;
            ApplyActivation(before);
        }

        /// <summary>After a reparent: the subtree was active iff its old root was and every link below it is.</summary>
        internal static void OnHierarchyActiveChanged(GameObject go, bool wasActive)
        {
            if (go.activeInHierarchy == wasActive) return;
            var before = Subtree(go).Select(g => (g, wasActive && ActiveBelow(go, g))).ToList();
            ApplyActivation(before);
        }

        private static bool ActiveBelow(GameObject top, GameObject g)
        {
            for (var t = g.transform; t != null && t != top.transform; t = t._parent)
                if (!t.gameObject._activeSelf) return false;
            return true;
        }

        private static void ApplyActivation(List<(GameObject g, bool was)> before)
        {
            foreach (var (g, was) in before)
            {
                if (!Object.IsAlive(g)) continue;
                var now = g.activeInHierarchy;
                if (now == was) continue;
                foreach (var c in g._components.ToArray())
                {
                    if (!Object.IsAlive(c)) continue;
                    if (now)
                    {
                        if (!g.activeInHierarchy) break;
                        Awake(c);
                        if (c is Behaviour b && b._enabled && Object.IsAlive(c) && g.activeInHierarchy) Send(c, "OnEnable");
                    }
                    else
                    {
                        if (c is Behaviour b && b._enabled && c._awoken) Send(c, "OnDisable");
                        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    }
                }
            }
        }

        internal static void SetEnabled(Behaviour b, bool value)
        {
            if (b._enabled == value) return;
            b._enabled = value;
            if (b._gameObject != null && b._gameObject.activeInHierarchy && b._awoken && Object.IsAlive(b))
                Send(b, value ? "OnEnable" : "OnDisable");
        }

        // ------------------------------------------------------------------ destroy
        private static readonly ConcurrentQueue<Object> s_destroyQueue = new ConcurrentQueue<Object>();

        /// <summary>Object.Destroy: the object goes at the end of the current (or next) frame.</summary>
        internal static void ScheduleDestroy(Object o)
        {
            if (!Object.IsAlive(o) || o._pendingDestroy) return;
            if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            o._pendingDestroy = true;
            s_destroyQueue.Enqueue(o);
        }

        internal static void FlushDestroys()
        {
            while (s_destroyQueue.TryDequeue(out var o)) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o)) return;
            switch (o)
            {
                case Transform t: Debug.LogError("Destroying the transform component is not permitted."); break;
                case GameObject g: DestroyGameObject(g); break;
                case Component c: DestroyComponent(c); break;
                default: o._destroyed = true; Unregister(o); break;
            }
        }

        private static void DestroyGameObject(GameObject g)
        {
            var all = Subtree(g);
            foreach (var x in all)
                if (x.activeInHierarchy)
                    foreach (var c in x._components.ToArray())
                        if (c is Behaviour b && b._enabled && c._awoken && Object.IsAlive(c)) Send(c, "OnDisable");
            foreach (var x in all)
                foreach (var c in x._components.ToArray())
                {
                    if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    if (c._awoken && Object.IsAlive(c)) Send(c, "OnDestroy");
                }
            var p = g.transform._parent;
            if (p != null) p._children.Remove(g.transform);
            foreach (var x in all)
            {
                foreach (var c in x._components) { c._destroyed = true; Unregister(c); }
                x._destroyed = true;
                Unregister(x);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b._enabled && c._awoken && c._gameObject != null && c._gameObject.activeInHierarchy) Send(c, "OnDisable");
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            if (c._awoken) Send(c, "OnDestroy");
            c._gameObject?._components.Remove(c);
            c._destroyed = true;
            Unregister(c);
        }

        // ------------------------------------------------------------------ instantiate (clone of a hierarchy)
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            CheckMainThread("Instantiate");
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            foreach (var pair in map) if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            t._localPosition = srcGo.transform._localPosition; t._localRotation = srcGo.transform._localRotation; t._localScale = srcGo.transform._localScale;
            if (parent != null)
            {
                if (worldPositionStays) { t.SetParent(parent, false); t.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation); }
                else t.SetParent(parent, false);
            }
            var before = Subtree(root).Select(g => (g, false)).ToList();
            foreach (var pair in map) if (pair.Value is GameObject cg) cg._activeSelf = ((GameObject)pair.Key)._activeSelf;
            ApplyActivation(before);
            if (original is GameObject) return root;
            return map.TryGetValue(original, out var clone) ? clone : null;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { _activeSelf = false };
            map[src] = go;
            if (src.transform is RectTransform srt)
            {
                EnsureRectTransform(go);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = srt.anchorMin; rt.anchorMax = srt.anchorMax; rt.pivot = srt.pivot; rt.sizeDelta = srt.sizeDelta;
            }
            map[src.transform] = go.transform;
            foreach (var c in src._components.Skip(1))
            {
                var nc = CreateComponent(go, c.GetType());
                go._components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform._children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform._parent = go.transform;
                go.transform._children.Add(cc.transform);
                cc.transform._localPosition = child._localPosition; cc.transform._localRotation = child._localRotation; cc.transform._localScale = child._localScale;
            }
            return go;
        }

        /// <summary>
        /// Every instance field is copied, including private fields Unity would not serialize,
        /// except readonly value-type fields. Reference values such as lists and arrays end up
        /// shared by the original and the clone, unless they point into the cloned hierarchy.
        /// Unity's Instantiate copies only serialized fields and gives the clone its own copies of
        /// serialized lists and arrays.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    var v = f.GetValue(from);
                    if (map != null && v is Object ov && map.TryGetValue(ov, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }

        // ------------------------------------------------------------------ scenes
        internal sealed class SceneRecord
        {
            private static int s_next;
            public readonly int Handle = Interlocked.Increment(ref s_next);
            public string Name;
            public bool Loaded = true;
            public int BuildIndex = -1;
            public SceneRecord(string name) { Name = name; }
        }

        internal static readonly SceneRecord DontDestroyScene = new SceneRecord("DontDestroyOnLoad");
        internal static SceneRecord ActiveSceneRecord = new SceneRecord("PCInit") { BuildIndex = 0 };
        internal static readonly List<SceneRecord> LoadedScenes = new List<SceneRecord> { ActiveSceneRecord };

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Object.IsAlive(go)) return;
            if (go.transform._parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go._scene = DontDestroyScene;
        }

        internal static List<GameObject> RootObjects(SceneRecord scene) =>
            FindObjects(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform._parent == null && g._scene == scene).ToList();

        // ------------------------------------------------------------------ coroutines
        internal sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Root;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Wait;
            public int YieldFrame;
            public float ResumeAt;
            public bool Done;
        }

        private static readonly List<Routine> s_routines = new List<Routine>();

        /// <summary>Runs the routine at once up to its first yield, then resumes it in later frames.</summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            CheckMainThread("StartCoroutine");
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!Object.IsAlive(owner)) throw new MissingReferenceException("The MonoBehaviour has been destroyed but you are still trying to access it.");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var r = new Routine { Owner = owner, Root = routine };
            r.Stack.Push(routine);
            s_routines.Add(r);
            Step(r);
            return new Coroutine(r);
        }

        private static void Step(Routine r)
        {
            while (!r.Done)
            {
                var top = r.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(r, false); return; }
                if (r.Done) return;
                if (!moved)
                {
                    r.Stack.Pop();
                    if (r.Stack.Count == 0) { Finish(r, false); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { r.Stack.Push(nested); continue; }
                r.Wait = y;
                r.YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) r.ResumeAt = Time.time + w.m_Seconds;
                return;
            }
        }

        private static bool Ready(Routine r)
        {
            switch (r.Wait)
            {
                case WaitForSeconds _: return Time.frameCount > r.YieldFrame && Time.time >= r.ResumeAt;
                case CustomYieldInstruction c: return Time.frameCount > r.YieldFrame && !c.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Coroutine co: return co.m_Routine == null || co.m_Routine.Done;
                // WaitForEndOfFrame, WaitForFixedUpdate and null all fall here and resume on the
                // next frame, between Update and LateUpdate. Unity resumes WaitForEndOfFrame at
                // the end of the frame and WaitForFixedUpdate after FixedUpdate.
                default: return Time.frameCount > r.YieldFrame;
            }
        }

        private static void Finish(Routine r, bool stopped)
        {
            if (r.Done) return;
            r.Done = true;
            r.Wait = null;
            if (stopped)
                while (r.Stack.Count > 0)
                {
                    var e = r.Stack.Pop();
                    try { (e as IDisposable)?.Dispose(); } catch (Exception ex) { Debug.LogException(ex); }
                }
        }

        internal static void RunCoroutines()
        {
            foreach (var r in s_routines.ToArray())
            {
                if (r.Done) continue;
                if (!Object.IsAlive(r.Owner) || !r.Owner.gameObject.activeInHierarchy) { Finish(r, true); continue; }
                bool ready;
                try { ready = Ready(r); }
                catch (Exception ex) { Debug.LogException(ex); Finish(r, true); continue; }
                if (ready) Step(r);
            }
            s_routines.RemoveAll(x => x.Done);
        }

        internal static void StopCoroutine(Coroutine c)
        {
            CheckMainThread("StopCoroutine");
            if (c?.m_Routine != null) Finish(c.m_Routine, true);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            CheckMainThread("StopCoroutine");
            foreach (var r in s_routines.ToArray()) if (r.Owner == (object)owner && r.Root == e) Finish(r, true);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var r in s_routines.ToArray()) if (ReferenceEquals(r.Owner, owner)) Finish(r, true);
        }

        /// <summary>
        /// Invoke runs here as a coroutine, so StopAllCoroutines and deactivating the object cancel
        /// it. In Unity, StopAllCoroutines does not affect Invoke calls, which CancelInvoke stops.
        /// </summary>
        internal static IEnumerator InvokeLater(MonoBehaviour mb, string method, float time)
        {
            yield return new WaitForSeconds(time);
            var m = mb.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A method name that is not found does nothing here. Unity logs an error when an
            // invoked method cannot be called.
            try { m?.Invoke(mb, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static int RoutineCount => s_routines.Count(r => !r.Done);

        // ------------------------------------------------------------------ async operations
        private static readonly List<AsyncOperation> s_operations = new List<AsyncOperation>();
        private static readonly object s_opLock = new object();

        internal static void Track(AsyncOperation op) { lock (s_opLock) s_operations.Add(op); }

        private static void RaiseCompletions()
        {
            AsyncOperation[] done;
            lock (s_opLock)
            {
                done = s_operations.Where(o => o.isDone).ToArray();
                foreach (var o in done) s_operations.Remove(o);
            }
            foreach (var o in done) o.RaiseCompleted();
        }

        // ------------------------------------------------------------------ posted work, sync context and the frame
        private static readonly ConcurrentQueue<Action> s_posted = new ConcurrentQueue<Action>();
        private static int s_inFrame;
        private static readonly object s_hostLock = new object();
        private static readonly SynchronizationContext s_context = new MainThreadContext();
        internal static SynchronizationContext Context => s_context;

        internal static void Post(Action action)
        {
            if (action != null) s_posted.Enqueue(action);
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Engine.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                Engine.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Runs host-side work as the main thread, with Unity's synchronization context in place. Frames and
        /// host operations take one lock, so a runner's thread and a test's thread never touch the game at once.</summary>
        internal static T OnMain<T>(Func<T> work)
        {
            lock (s_hostLock)
            {
                var prevMain = MainThreadId;
                MainThreadId = Environment.CurrentManagedThreadId;
                var prev = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(s_context);
                try { return work(); }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(prev);
                    if (s_inFrame != 0) MainThreadId = prevMain;
                }
            }
        }

        internal static void OnMain(Action work) => OnMain<object>(() => { work(); return null; });

        private static void RunPosted()
        {
            int n = s_posted.Count;
            while (n-- > 0 && s_posted.TryDequeue(out var a))
            {
                try { a(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal static void Frame()
        {
            if (s_inFrame != 0 && Monitor.IsEntered(s_hostLock))
                throw new InvalidOperationException("StandIn.Host.Frame was called from inside a frame.");
            lock (s_hostLock) FrameLocked();
        }

        private static void FrameLocked()
        {
            s_inFrame = 1;
            MainThreadId = Environment.CurrentManagedThreadId;
            var prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_context);
            try
            {
                Time.Advance();
                RunPosted();
                var behaviours = FindObjects(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().ToList();
                foreach (var b in behaviours)
                    if (Object.IsAlive(b) && b.isActiveAndEnabled && !b._started) { b._started = true; Send(b, "Start"); }
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    // When the lag is still over 0.2 seconds after a step, fixedTime jumps to time
                    // and the remaining steps are dropped. Unity instead bounds the time a frame
                    // may add with Time.maximumDeltaTime.
                    if (Time.time - Time.fixedTime > 0.2f) Time.fixedTime = Time.time;
                    foreach (var b in behaviours)
                        if (Object.IsAlive(b) && b._started && b.isActiveAndEnabled && HasMessage(b, "FixedUpdate")) Send(b, "FixedUpdate");
                }
                foreach (var b in behaviours)
                    if (Object.IsAlive(b) && b._started && b.isActiveAndEnabled && HasMessage(b, "Update")) Send(b, "Update");
                RunCoroutines();
                foreach (var b in behaviours)
                    if (Object.IsAlive(b) && b._started && b.isActiveAndEnabled && HasMessage(b, "LateUpdate")) Send(b, "LateUpdate");
                RaiseCompletions();
                FlushDestroys();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(prev);
                Volatile.Write(ref s_inFrame, 0);
            }
        }

        /// <summary>OnApplicationQuit to every live MonoBehaviour, as Unity sends it before quitting.</summary>
        internal static void SendApplicationQuit()
        {
            foreach (var b in FindObjects(typeof(MonoBehaviour), true).Cast<MonoBehaviour>().ToList())
                if (Object.IsAlive(b) && b._awoken) Send(b, "OnApplicationQuit");
        }

        /// <summary>Destroys every remaining object, as the player does on exit (OnDisable/OnDestroy run).</summary>
        internal static void DestroyAll()
        {
            FlushDestroys();
            foreach (var g in FindObjects(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform._parent == null).ToList())
                DestroyNow(g);
        }
    }
}
