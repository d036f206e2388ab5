// The stand-in's entry for hosts and tests: it boots the program's assemblies in Unity's order
// ([RuntimeInitializeOnLoadMethod]) and runs frames (Start, Update, coroutines, LateUpdate, destroys).
// It also keeps the world's objects and sends them Unity's messages. Not part of Unity's API.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        static readonly ConcurrentQueue<Action> s_posted = new ConcurrentQueue<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static Thread s_main;
        static bool s_quitting;
        static readonly object s_logLock = new object();

        /// <summary>Set while an importer builds a prefab or model asset: objects made then get no messages.</summary>
        internal static bool CreatingAssets;
        /// <summary>Runs at the start of each frame (input devices roll their per-frame state here).</summary>
        internal static event Action BeginFrame;
        /// <summary>Runs after Update and the coroutines, before LateUpdate (animation, particles, audio, agents).</summary>
        internal static event Action Ticks;
        /// <summary>Runs when a test resets the world, so each part clears its own static state.</summary>
        internal static event Action Resetting;
        /// <summary>Makes the objects of GameObject.CreatePrimitive; set by the rendering part.</summary>
        internal static Func<PrimitiveType, GameObject> PrimitiveMaker;

        /// <summary>Where each Debug.Log line goes; the default prints it.</summary>
        public static Action<LogType, string> LogSink = (type, text) =>
        {
            string tag = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
            Console.Out.WriteLine(tag + text);
        };

        /// <summary>Application.version of the program.</summary>
        public static string Version = "1.0.0";
        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Resources folders searched by Resources.Load, first match wins. Starts with those beside the loaded assemblies.</summary>
        public static readonly List<string> ResourceFolders = new List<string>();

        /// <summary>Boots the program: runs each [RuntimeInitializeOnLoadMethod] of the given assemblies in Unity's order.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            s_main = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            foreach (var a in assemblies)
            {
                var dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(a.Location) ?? "", "Resources");
                if (System.IO.Directory.Exists(dir) && !ResourceFolders.Contains(dir)) ResourceFolders.Add(dir);
            }
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var found = new List<(RuntimeInitializeLoadType when, MethodInfo m)>();
            foreach (var a in assemblies)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at != null) found.Add((at.loadType, m));
                    }
            foreach (var when in order)
                foreach (var (w, m) in found)
                    if (w == when) Call(() => m.Invoke(null, null));
        }

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Frame(float dt)
        {
            if (s_main == null) Boot();
            Time.Advance(dt);
            BeginFrame?.Invoke();
            Drain();
            foreach (var b in s_behaviours.ToArray())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }
            foreach (var b in s_behaviours.ToArray())
                if (b.m_started && b.isActiveAndEnabled) Send(b, "Update");
            RunCoroutines(false);
            Drain();
            Ticks?.Invoke();
            foreach (var b in s_behaviours.ToArray())
                if (b.m_started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            RunCoroutines(true);
            var due = s_destroys.Where(d => d.at <= Time.time).ToList();
            s_destroys.RemoveAll(d => d.at <= Time.time);
            foreach (var (o, _) in due) DestroyNow(o);
        }

        /// <summary>Ends the program as Unity does: OnApplicationQuit to every script, then the world is torn down.</summary>
        public static void Quit()
        {
            if (s_quitting) return;
            s_quitting = true;
            foreach (var b in s_behaviours.ToArray()) if (!b.m_destroyed) Send(b, "OnApplicationQuit");
            PlayerPrefs.Save();
            foreach (var go in s_objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
        }

        /// <summary>Clears the whole world for the next test: objects, time, prefs (reread from STANDIN_HOME), caches.</summary>
        public static void Reset()
        {
            foreach (var go in s_objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            s_objects.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_destroys.Clear();
            while (s_posted.TryDequeue(out _)) { }
            s_quitting = false; QuitRequested = false;
            Time.Reset();
            Random.Reseed();
            PlayerPrefs.Reload();
            Resetting?.Invoke();
        }

        /// <summary>Runs an action on the main thread during the next frame (async continuations, finished requests).</summary>
        public static void Post(Action a)
        {
            if (s_main == null || Thread.CurrentThread == s_main) { a(); return; }
            s_posted.Enqueue(a);
        }
        static void Drain()
        {
            int n = s_posted.Count;
            while (n-- > 0 && s_posted.TryDequeue(out var a)) Call(a);
        }

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => s_posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == s_main) { d(state); return; }
                using var done = new ManualResetEventSlim();
                s_posted.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        // --- the world's objects -----------------------------------------------------------------

        internal static void Register(GameObject go) { if (!go.m_asset) s_objects.Add(go); }

        /// <summary>Brings an asset-made hierarchy (an Instantiate copy) into the world and wakes it.</summary>
        internal static void Enter(GameObject root)
        {
            if (!root.m_asset) return;
            var all = new List<GameObject>();
            void Walk(GameObject g) { all.Add(g); foreach (Transform c in g.transform) Walk(c.gameObject); }
            Walk(root);
            foreach (var g in all) { g.m_asset = false; s_objects.Add(g); }
            foreach (var g in all)
            {
                foreach (var c in g.m_components) if (c is MonoBehaviour mb) s_behaviours.Add(mb);
                if (g.activeInHierarchy) Activated(g);
            }
        }

        internal static void Added(Component c)
        {
            if (c.m_go.m_asset || !(c is MonoBehaviour b)) return;
            s_behaviours.Add(b);
            if (c.m_go.activeInHierarchy) Wake(b);
        }

        /// <summary>Awake once; then OnEnable, if the script is enabled on an active object and not enabled yet.</summary>
        static void Wake(MonoBehaviour b)
        {
            if (!b.m_awoken) { b.m_awoken = true; Send(b, "Awake"); }
            if (b.m_enabled && !b.m_onEnableCalled && !b.m_destroyed && b.m_go.activeInHierarchy) { b.m_onEnableCalled = true; Send(b, "OnEnable"); }
        }

        static void Disable(MonoBehaviour b)
        {
            if (b.m_onEnableCalled) { b.m_onEnableCalled = false; Send(b, "OnDisable"); }
        }

        /// <summary>Each object of a hierarchy, with whether it is active now (taken before a change of activity or parent).</summary>
        internal static List<(GameObject go, bool was)> ActiveStates(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(GameObject g) { list.Add((g, g.activeInHierarchy)); foreach (var c in g.m_transform.m_children) Walk(c.gameObject); }
            Walk(root);
            return list;
        }

        /// <summary>After the change: Awake/OnEnable or OnDisable to each object of the world whose activity changed.</summary>
        internal static void ActiveChanged(List<(GameObject go, bool was)> before)
        {
            foreach (var (g, was) in before)
            {
                bool now = g.activeInHierarchy;
                if (was == now || g.m_asset) continue;
                if (now) Activated(g); else Deactivated(g);
            }
        }

        static void Activated(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour b && !b.m_destroyed) Wake(b);
        }

        static void Deactivated(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour b)) continue;
                Disable(b);
                b.StopAllCoroutines();
            }
        }

        internal static void EnabledChanged(Behaviour be)
        {
            if (!(be is MonoBehaviour b)) return;
            if (b.m_enabled) Wake(b); else Disable(b);
        }

        internal static void Destroy(Object obj, float t)
        {
            if ((object)obj == null) return;
            s_destroys.Add((obj, Time.time + Mathf.Max(0f, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform c in go.transform) DestroyNow(c.gameObject);
                    foreach (var comp in go.m_components.ToArray()) if (!(comp is Transform)) Remove(comp);
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                    go.transform.m_destroyed = true;
                    go.m_destroyed = true;
                    s_objects.Remove(go);
                    break;
                case Transform tr:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component comp:
                    Remove(comp);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        static void Remove(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                Disable(b);
                b.StopAllCoroutines();
                if (b.m_awoken) Send(b, "OnDestroy");
                s_behaviours.Remove(b);
            }
            c.OnRemoved();
            c.m_destroyed = true;
            c.m_go.m_components.Remove(c);
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in s_objects.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.m_components) if (!c.m_destroyed && c is T t) yield return t;
            }
        }

        // --- coroutines ----------------------------------------------------------------------------

        internal static void StartCoroutine(Coroutine co)
        {
            s_coroutines.Add(co);
            co.Step();
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                var o = co.m_owner;
                if (o.m_destroyed || !o.m_go.activeInHierarchy) { co.Stop(); continue; }
                if (endOfFrame ? co.m_wait is WaitForEndOfFrame : co.m_lastFrame < Time.frameCount && co.Ready()) co.Step();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // --- messages ------------------------------------------------------------------------------

        /// <summary>Calls a Unity message (Awake, Update …) if the script has it; an exception is logged, as Unity does.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var m = Message(b.GetType(), message);
            if (m == null) return;
            Call(() =>
            {
                var r = m.Invoke(b, null);
                if (r is System.Collections.IEnumerator e && !b.m_destroyed) b.StartCoroutine(e);
            });
        }

        static MethodInfo Message(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, name)] = m;
                return m;
            }
        }

        /// <summary>Runs a script callback; an exception is logged, as Unity does.</summary>
        internal static void Call(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static GameObject MakePrimitive(PrimitiveType type)
        {
            if (PrimitiveMaker != null) return PrimitiveMaker(type);
            return new GameObject(type.ToString());
        }

        internal static void Log(LogType type, string text)
        {
            lock (s_logLock) LogSink(type, text);
            Application.Logged(text, type == LogType.Exception || type == LogType.Error ? Environment.StackTrace : "", type);
        }
    }
}
