// Stands in for Unity's engine run-time (frame loop, life cycle, coroutines, copies, scene loads); Engine is the host's and tests' handle on it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        // settings
        public static float FixedDeltaTime;
        public static int ScreenWidth = 1280, ScreenHeight = 720;
        public static Dictionary<string, string> HostMap = new Dictionary<string, string>();
        static string dataPath = Path.Combine(Path.GetTempPath(), "game-persistent");
        public static string PersistentDataPath { get => dataPath; set { dataPath = value; PlayerPrefs.data = null; } }
        public static event Action<string> Logged;
        public static readonly List<string> OpenedUrls = new List<string>();

        // objects and the work queued for the frames
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Behaviour> starts = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<(Object obj, double at)> destroys = new List<(Object, double)>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, int frame)> loads = new List<(string, LoadSceneMode, AsyncOperation, int)>();
        static readonly ConcurrentQueue<Action> posts = new ConcurrentQueue<Action>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly List<string> sceneNames = new List<string>();
        internal static string sceneName = "";
        internal static GameObject creating;
        static int defer, busy;
        static bool inFrame, endPhase;

        // time
        internal static int frameCount;
        internal static double time, unscaledTime, levelLoadTime;
        internal static float deltaTime, unscaledDeltaTime, timeScale = 1;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrameReal;
        /// <summary>
        /// In fixed-step mode this real time is just the unscaled game time and moves only in whole
        /// steps, unlike Unity's Time.realtimeSinceStartup, which always follows the wall clock.
        /// </summary>
        internal static float realtime => (float)(FixedDeltaTime > 0 ? unscaledTime : unscaledTime + clock.Elapsed.TotalSeconds - lastFrameReal);

        // input for the frame
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), keysUp = new HashSet<KeyCode>();
        internal static bool mouseHeld, mouseDown, mouseUp;
        internal static Vector3 mouse;
        static readonly List<Action> inputQueue = new List<Action>();
        static List<Action> later = new List<Action>();

        public static void Reset()
        {
            foreach (var g in objects) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
            objects.Clear(); behaviours.Clear(); starts.Clear(); coroutines.Clear(); invokes.Clear(); destroys.Clear(); loads.Clear();
            while (posts.TryDequeue(out _)) { }
            lock (inputQueue) inputQueue.Clear();
            later.Clear(); keysDown.Clear(); keysUp.Clear();
            mouseHeld = mouseDown = mouseUp = false; mouse = Vector3.zero;
            scenes.Clear(); sceneNames.Clear(); sceneName = "";
            FixedDeltaTime = 0;
            frameCount = 0; time = unscaledTime = levelLoadTime = 0; deltaTime = unscaledDeltaTime = 0; timeScale = 1;
            defer = 0; inFrame = false; lastFrameReal = clock.Elapsed.TotalSeconds;
            OpenedUrls.Clear();
            PlayerPrefs.data = null;
        }

        public static void RegisterScene(string name, Action setup) { scenes[name] = setup; if (!sceneNames.Contains(name)) sceneNames.Add(name); }
        public static void LoadScene(string name) => SceneManager.LoadScene(name);
        public static void Post(Action a) { if (a != null) posts.Enqueue(a); }
        // Background work in flight (web requests, worker threads): with a fixed step a frame waits for it, so it costs no game time.
        internal static void Busy(int delta) => Interlocked.Add(ref busy, delta);

        /// <summary>
        /// Unlike Unity, where quitting also disables and destroys every object (OnDisable, then
        /// OnDestroy), this calls only OnApplicationQuit on MonoBehaviours that are not destroyed
        /// and then saves PlayerPrefs; objects, coroutines and time stay as they are until Reset.
        /// </summary>
        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b is MonoBehaviour) Call(b, QUIT);
            PlayerPrefs.Save();
        }

        public static void RunFor(float seconds) { double end = unscaledTime + seconds - 1e-6; while (unscaledTime < end) Frame(); }
        public static bool RunUntil(Func<bool> cond, float timeoutSeconds)
        {
            double end = unscaledTime + timeoutSeconds;
            while (!cond()) { if (unscaledTime >= end) return false; Frame(); }
            return true;
        }

        public static void Frame()
        {
            Pace();
            inFrame = true;
            try
            {
                frameCount++;
                time += deltaTime; unscaledTime += unscaledDeltaTime;
                ApplyInput();
                // FixedUpdate runs exactly once in every frame here, whereas Unity runs it zero or
                // more times a frame so that it keeps pace with its fixed timestep.
                Phase(FIXED);
                Phase(UPDATE);
                RunInvokes();
                RunCoroutines(false);
                Phase(LATE);
                RunCoroutines(true);
                var due = destroys.FindAll(d => d.at <= time);
                destroys.RemoveAll(d => d.at <= time);
                foreach (var d in due) DestroyNow(d.obj);
                foreach (var l in loads.ToArray())
                {
                    if (l.frame > frameCount) continue;
                    if (l.op != null && !l.op.allowSceneActivation) { l.op.progress = 0.9f; continue; }
                    loads.Remove(l);
                    DoLoad(l.name, l.mode, l.op);
                }
                for (int n = posts.Count; n > 0 && posts.TryDequeue(out var a); n--)
                    try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            finally { inFrame = false; }
        }

        // Real time: about 60 frames a second. Fixed step: no sleeping, except to let background work finish.
        static void Pace()
        {
            double dt, now = clock.Elapsed.TotalSeconds;
            if (FixedDeltaTime > 0)
            {
                var w = Stopwatch.StartNew();
                while (Volatile.Read(ref busy) > 0 && w.ElapsedMilliseconds < 5000) Thread.Sleep(1);
                dt = FixedDeltaTime;
                lastFrameReal = clock.Elapsed.TotalSeconds;
            }
            else
            {
                double wait = 1 / 60.0 - (now - lastFrameReal);
                if (wait > 0) { Thread.Sleep(TimeSpan.FromSeconds(wait)); now = clock.Elapsed.TotalSeconds; }
                dt = Math.Min(now - lastFrameReal, 1 / 3.0);
                lastFrameReal = now;
            }
            unscaledDeltaTime = (float)dt;
            deltaTime = (float)(dt * timeScale);
        }

        // ---- input ----
        static void Queue(Action a) { lock (inputQueue) inputQueue.Add(a); }
        public static void KeyDown(KeyCode k) => Queue(() => { keysDown.Add(k); later.Add(() => keysUp.Add(k)); });
        public static void MouseDown(Vector2 p) => Queue(() => { mouse = p; mouseDown = mouseHeld = true; });
        public static void MouseMove(Vector2 p) => Queue(() => mouse = p);
        public static void MouseUp(Vector2 p) => Queue(() => { mouse = p; mouseUp = true; mouseHeld = false; });
        public static void Tap(Vector2 p) => Queue(() => { mouse = p; mouseDown = mouseHeld = true; later.Add(() => { mouseUp = true; mouseHeld = false; }); });
        static void ApplyInput()
        {
            keysDown.Clear(); keysUp.Clear(); mouseDown = mouseUp = false;
            var l = later; later = new List<Action>();
            foreach (var a in l) a();
            Action[] q;
            lock (inputQueue) { q = inputQueue.ToArray(); inputQueue.Clear(); }
            foreach (var a in q) a();
        }

        internal static void Log(string line) { Console.WriteLine(line); Logged?.Invoke(line); }

        // ---- life cycle ----
        const int AWAKE = 0, ONENABLE = 1, START = 2, FIXED = 3, UPDATE = 4, LATE = 5, ONDISABLE = 6, ONDESTROY = 7, QUIT = 8;
        static readonly string[] callbackNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" };
        static readonly Dictionary<Type, MethodInfo[]> callbacks = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo FindMethod(Type t, string name, Type stop = null)
        {
            for (; t != null && t != stop; t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
        static object Invoke(MethodInfo m, object target)
        {
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }
        static object Call(Behaviour b, int i)
        {
            var t = b.GetType();
            if (!callbacks.TryGetValue(t, out var ms)) callbacks[t] = ms = Array.ConvertAll(callbackNames, n => FindMethod(t, n, typeof(Behaviour)));
            return ms[i] == null ? null : Invoke(ms[i], b);
        }

        static void Phase(int which)
        {
            while (starts.Count > 0)
            {
                var list = starts.ToArray();
                starts.Clear();
                foreach (var b in list)
                {
                    if (b.started || b.destroyed || !b.onEnabled) continue;
                    b.started = true;
                    if (Call(b, START) is IEnumerator e && b is MonoBehaviour m && !m.destroyed && m.go.activeInHierarchy) m.StartCoroutine(e);
                }
            }
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var b in behaviours.ToArray()) if (b.started && b.onEnabled && !b.destroyed) Call(b, which);
        }

        // Awake (once) and OnEnable for the behaviours of an object that is active in the hierarchy, then its children.
        internal static void Activate(GameObject go)
        {
            if (defer > 0 || !go.activeInHierarchy) return;
            foreach (var c in go.comps.ToArray()) if (c is Behaviour b) Wake(b);
            foreach (var t in go.transform.children.ToArray()) Activate(t.go);
        }
        internal static void Wake(Behaviour b)
        {
            if (defer > 0 || b.destroyed || !b.go.activeInHierarchy) return;
            if (!b.awoken) { b.awoken = true; behaviours.Add(b); Call(b, AWAKE); }
            if (!b._enabled || b.onEnabled || b.destroyed || !b.go.activeInHierarchy) return;
            b.onEnabled = true;
            Call(b, ONENABLE);
            if (!b.started) starts.Add(b);
        }
        internal static void Disable(Behaviour b) { b.onEnabled = false; Call(b, ONDISABLE); }
        static void Deactivate(GameObject go)
        {
            foreach (var c in go.comps.ToArray()) if (c is Behaviour b && b.onEnabled) Disable(b);
            foreach (var c in go.comps) if (c is MonoBehaviour m) StopCoroutines(m);
            foreach (var t in go.transform.children.ToArray()) if (t.go.selfActive) Deactivate(t.go);
        }
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was && !now) Deactivate(go);
            else if (!was && now) Activate(go);
        }

        internal static List<GameObject> Objects() { objects.RemoveAll(g => g.destroyed); return objects; }

        // ---- destroy ----
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                if (g.destroying) return;
                g.destroying = true;
                if (g.activeInHierarchy) Deactivate(g);
                Kill(g);
                g.transform._parent?.children.Remove(g.transform);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.onEnabled) Disable(b);
                    if (b is MonoBehaviour m) StopCoroutines(m);
                    if (b.awoken) Call(b, ONDESTROY);
                }
                c.destroyed = true;
                c.go?.comps.Remove(c);
            }
            else o.destroyed = true;
        }
        static void Kill(GameObject g)
        {
            g.destroying = true;
            foreach (var c in g.comps.ToArray())
                if (c is Behaviour b && !b.destroyed)
                {
                    if (b is MonoBehaviour m) StopCoroutines(m);
                    if (b.awoken) Call(b, ONDESTROY);
                }
            foreach (var t in g.transform.children.ToArray()) if (!t.go.destroyed) Kill(t.go);
            foreach (var c in g.comps) c.destroyed = true;
            g.destroyed = true;
        }

        // ---- invokes and coroutines ----
        internal sealed class Invocation { internal MonoBehaviour owner; internal string method; internal double at; }
        static void RunInvokes()
        {
            var due = invokes.FindAll(i => i.at <= time);
            invokes.RemoveAll(i => i.at <= time);
            foreach (var i in due)
            {
                if (i.owner.destroyed) continue;
                var m = FindMethod(i.owner.GetType(), i.method);
                if (m == null) Debug.LogError($"Trying to Invoke method: {i.owner.GetType().Name}.{i.method} couldn't be called.");
                else Invoke(m, i.owner);
            }
        }

        internal static void StopCoroutines(MonoBehaviour m) { foreach (var c in coroutines) if (c.owner == (object)m) c.done = true; }

        // Runs a coroutine until it yields something to wait for; a yielded IEnumerator runs inside it, as a nested coroutine.
        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.done = true; return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) c.done = true; continue; }
                object y = e.Current;
                if (y is IEnumerator n) { c.stack.Push(n); continue; }
                c.wait = y; c.atEnd = false; c.frame = frameCount + 1;
                if (y is WaitForSeconds w) c.until = time + w.seconds;
                else if (y is WaitForEndOfFrame) { c.atEnd = true; c.frame = inFrame && !endPhase ? frameCount : frameCount + 1; }
                return;
            }
        }
        static bool Ready(Coroutine c)
        {
            if (c.atEnd != endPhase || frameCount < c.frame) return false;
            switch (c.wait)
            {
                case WaitForSeconds _: return time >= c.until;
                case Coroutine k: return k.done;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }
        static void RunCoroutines(bool end)
        {
            endPhase = end;
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                if (Ready(c)) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
            endPhase = false;
        }

        // ---- scenes ----
        internal static Scene ActiveScene() => new Scene(sceneName, sceneNames.IndexOf(sceneName));
        internal static void RequestLoad(string name, LoadSceneMode mode, AsyncOperation op)
        {
            // With no operation the load runs at once when no frame is in progress, and otherwise
            // at the end of the current frame, after LateUpdate; Unity's SceneManager.LoadScene
            // instead completes the load in the next frame.
            if (op == null && !inFrame) DoLoad(name, mode, null);
            else loads.Add((name, mode, op, frameCount + (op == null ? 0 : 1)));
        }
        // Destroys the roots not kept with DontDestroyOnLoad, runs the set-up, then wakes what it built (as Unity wakes a loaded scene).
        static void DoLoad(string name, LoadSceneMode mode, AsyncOperation op)
        {
            if (!scenes.TryGetValue(name, out var setup))
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
            else
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (var g in Objects().ToArray()) if (g.transform._parent is null && !g.keep) DestroyNow(g);
                    sceneName = name;
                    levelLoadTime = time;
                }
                defer++;
                try { setup?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                finally { defer--; }
                if (defer == 0) foreach (var g in Objects().ToArray()) if (g.transform._parent is null) Activate(g);
            }
            op?.Complete();
        }

        // ---- Instantiate ----
        static readonly Assembly stubs = typeof(Engine).Assembly;
        static readonly HashSet<Type> core = new HashSet<Type> { typeof(Object), typeof(GameObject), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (!(original is GameObject) && !(original is Component))
            {
                var o = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = o;
                CopyFields(original, o, map);
                o.name = original.name + "(Clone)";
                return o;
            }
            var src = original as GameObject ?? ((Component)original).gameObject;
            var pairs = new List<(Component, Component)>();
            GameObject g;
            defer++;
            try
            {
                g = CloneTree(src, map, pairs);
                foreach (var (a, b) in pairs) CopyFields(a, b, map);
                g.name = src.name + "(Clone)";
                var t = g.transform;
                if (worldStays) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; t.localScale = src.transform.lossyScale; }
                if (parent != null) t.SetParent(parent, worldStays);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            }
            finally { defer--; }
            if (defer == 0) Activate(g);
            return (Object)map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            g.selfActive = src.selfActive;
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.CopyFrom(src.transform);
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = g.AddComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)n)._enabled = b._enabled;
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var t in src.transform.children)
            {
                var k = CloneTree(t.go, map, pairs).transform;
                k._parent = g.transform;
                g.transform.children.Add(k);
            }
            return g;
        }
        // Stand-in types: every field. Game types: public or [SerializeField] fields, as Unity serializes them.
        static bool Copied(FieldInfo f) =>
            !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && !f.IsLiteral && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && (f.DeclaringType.Assembly == stubs || f.IsPublic || f.IsDefined(typeof(SerializeField), false));
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && !core.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Copied(f)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }
        static bool Framework(Type t) => t.Assembly == typeof(object).Assembly || t.Assembly.GetName().Name.StartsWith("System");
        // References inside the copied hierarchy point at the copies; arrays, lists and [Serializable] class values are copied.
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            var t = v.GetType();
            if (v is Array a)
            {
                // A multi-dimensional array is handed back as the same instance, so the clone
                // shares it with the original; Unity does not serialize such arrays, so its copy
                // keeps whatever the field initializer gives.
                if (a.Rank != 1) return v;
                if (t.GetElementType().IsValueType) return map[v] = a.Clone();
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (var x in (IList)v) n.Add(CopyValue(x, map));
                return n;
            }
            if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !Framework(t) && !(v is Delegate))
            {
                var n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
                // Because the map is consulted first, two fields that hold the same [Serializable]
                // object end up sharing one copy here, whereas Unity's default serializer gives
                // each field its own copy; likewise a null field stays null here, where Unity
                // would create a new instance.
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            // Other values come back unchanged: value types as they are, and reference types such
            // as dictionaries or classes without [Serializable] as the same instance shared with
            // the original, while Unity, which does not serialize them, leaves the copy's field as
            // its initializer sets it.
            return v;
        }

        // ---- scene references ----
        // Fills each still-empty inspector field of the game's components whose type is one of the engine's leaf types with a blank object.
        public static void Fill(GameObject root)
        {
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                for (var t = c.GetType(); t != null && t.Assembly != stubs; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || f.IsDefined(typeof(HideInInspector), false)) continue;
                        var ft = f.FieldType;
                        if (Leaf(ft)) { if (f.GetValue(c) as Object == null) f.SetValue(c, Blank(ft, f.Name, c.transform)); }
                        else if ((ft == typeof(AnimationCurve) || ft == typeof(Gradient)) && f.GetValue(c) == null) f.SetValue(c, Activator.CreateInstance(ft));  // serialized, never null
                        else if (ft.IsArray && Leaf(ft.GetElementType()) && ((f.GetValue(c) as Array)?.Length ?? 0) == 0)
                        {
                            var a = Array.CreateInstance(ft.GetElementType(), 1);
                            a.SetValue(Blank(ft.GetElementType(), f.Name, c.transform), 0);
                            f.SetValue(c, a);
                        }
                    }
        }
        static bool Leaf(Type t) => typeof(Object).IsAssignableFrom(t) && t.Assembly == stubs;
        static Object Blank(Type t, string name, Transform parent)
        {
            if (t.IsAbstract) t = Array.Find(stubs.GetTypes(), x => !x.IsAbstract && t.IsAssignableFrom(x));
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
            {
                var g = new GameObject(name);
                g.transform.SetParent(parent, false);
                if (t == typeof(GameObject)) return g;
                return typeof(Transform).IsAssignableFrom(t) ? g.transform : g.AddComponent(t);
            }
            var o = (Object)Activator.CreateInstance(t, true);
            o.name = name;
            return o;
        }
    }
}
