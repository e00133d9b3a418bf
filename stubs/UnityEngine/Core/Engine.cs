// Stand-in for the Unity engine: the frame loop that a Unity player runs. This class is the stand-in's
// own entry point (not Unity API): the host boots it with the build's scenes and steps frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>One scene of the build: its name and the code that fills it.</summary>
        public sealed class SceneDef
        {
            public readonly string Name; public readonly Action Build;
            public SceneDef(string name, Action build) { Name = name; Build = build; }
        }

        // ---- host settings ----
        /// <summary>Application.version, as the player's settings give it.</summary>
        public static string Version = "0.0";
        /// <summary>Folder for PlayerPrefs and persistentDataPath; set before Boot.</summary>
        public static string DataPath = DefaultDataPath();
        public static string ProductName = "Program";
        /// <summary>When false, log messages still reach Application.logMessageReceived but are not printed.</summary>
        public static bool PrintLog = true;
        /// <summary>The command line that Environment.GetCommandLineArgs gives the game (read by Screen).</summary>
        static string[] Args => Environment.GetCommandLineArgs();

        static string DefaultDataPath()
        {
            var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(home)) home = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return System.IO.Path.Combine(home, "unity-standin", "Program");
        }

        // ---- state ----
        internal static readonly List<SceneDef> scenes = new List<SceneDef>();
        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<Transform> roots = new List<Transform>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> destroyLater = new List<(Object, float)>();
        static readonly List<Component> deferred = new List<Component>();
        static int deferDepth;
        static SceneDef pendingLoad;
        static int sceneHandle = 1;
        internal static Scene ActiveScene;
        internal static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad", -1, -1);
        internal static Scene ActiveSceneForNew => ActiveScene;
        internal static bool QuitRequested;
        internal static bool PastEndOfFrame;
        public static bool Quitting => QuitRequested;
        public static bool Booted { get; private set; }
        internal static Stopwatch clock = Stopwatch.StartNew();

        // Hooks for the stand-in's own systems (input, navigation, audio, layout, capture).
        internal static event Action EarlyUpdate;     // before Start and Update: input devices
        internal static event Action AfterUpdate;     // after Update: agents, animators, audio
        internal static event Action BeforeRender;    // after LateUpdate: canvases and layout
        internal static event Action Render;          // camera callbacks
        internal static event Action EndOfFrame;      // screen captures
        internal static event Action Resetting;       // a fresh boot clears static state

        // ---- the host's calls ----
        /// <summary>Starts afresh: tears down whatever runs, then loads build scene 0.</summary>
        public static void Boot(IEnumerable<SceneDef> buildScenes)
        {
            Shutdown(false);
            scenes.Clear();
            scenes.AddRange(buildScenes);
            QuitRequested = false;
            Time.ResetClock();
            Screen.InitFromArgs(Args);
            PlayerPrefs.Load();
            Booted = true;
            RunInitMethods(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                           RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (scenes.Count > 0) LoadNow(scenes[0]);
            RunInitMethods(RuntimeInitializeLoadType.AfterSceneLoad);
        }
        public static void Boot(params SceneDef[] buildScenes) => Boot((IEnumerable<SceneDef>)buildScenes);

        /// <summary>Runs one frame. False once the application has quit.</summary>
        public static bool Step()
        {
            if (!Booted || QuitRequested) return false;
            var frameStart = clock.Elapsed.TotalSeconds;
            // what the host did between frames counts as the end of the frame before
            FlushDestroy();
            // No fixed-timestep pass runs between frames here, so there is no FixedUpdate and no
            // physics step. A Unity player runs its fixed steps each frame before Update.
            Time.Advance();
            PastEndOfFrame = false;
            Fire(EarlyUpdate);
            RunStarts();
            // Update runs in the order behaviours were first awoken, which is the order of the
            // behaviours list. There is no script execution order, unlike a Unity player, which
            // honours the project's Script Execution Order settings.
            foreach (var mb in behaviours.ToArray())
                if (mb.started && !mb.destroyed && mb.messages.Update != null && mb.isActiveAndEnabled) Guard(mb.messages.Update);
            Fire(AfterUpdate);
            RunRoutines(false);
            RunInvokes();
            foreach (var mb in behaviours.ToArray())
                if (mb.started && !mb.destroyed && mb.messages.LateUpdate != null && mb.isActiveAndEnabled) Guard(mb.messages.LateUpdate);
            Fire(BeforeRender);
            Guard(Canvas.RunLayoutPass);
            Fire(Render);
            Fire(EndOfFrame);
            PastEndOfFrame = true;
            RunRoutines(true);
            FlushDestroy();
            if (pendingLoad != null) { var s = pendingLoad; pendingLoad = null; LoadNow(s); }
            if (QuitRequested) { DoQuit(); return false; }
            Pace(frameStart);
            return true;
        }

        /// <summary>Runs frames until Application.Quit.</summary>
        public static void Run() { while (Step()) { } }

        /// <summary>Runs up to n frames; false if the application quit on the way.</summary>
        public static bool Step(int frames)
        {
            for (int i = 0; i < frames; i++) if (!Step()) return false;
            return true;
        }

        /// <summary>Ends the run: every object is destroyed and static engine state is cleared.</summary>
        public static void Shutdown() => Shutdown(true);
        static void Shutdown(bool savePrefs)
        {
            if (!Booted) return;
            foreach (var go in all.ToArray()) if (!go.destroyed && go.transform.parentRaw == null) DestroyGameObject(go);
            all.Clear(); roots.Clear(); behaviours.Clear(); startQueue.Clear(); routines.Clear();
            invokes.Clear(); destroyQueue.Clear(); destroyLater.Clear(); deferred.Clear(); deferDepth = 0;
            pendingLoad = null;
            if (savePrefs) PlayerPrefs.Save();
            SceneManager.ClearHandlers();
            Application.ClearHandlers();
            Fire(Resetting);
            Booted = false;
        }

        /// <summary>
        /// Quitting here only sends OnApplicationQuit, raises the quitting event and saves prefs;
        /// objects stay alive until the host calls Shutdown. A Unity player goes on to disable and
        /// destroy every object when it quits, so OnDisable and OnDestroy run then.
        /// </summary>
        static void DoQuit()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.messages.OnApplicationQuit != null) Guard(mb.messages.OnApplicationQuit);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
        }

        /// <summary>With FastFrames, frames run back to back (tests).</summary>
        public static bool FastFrames;
        /// <summary>Frames per second of real time while captureFramerate fixes the time step. A player draws
        /// every frame, which bounds its pace; there is no renderer here, so the pace is set: the scripted runs'
        /// real-time waits were written for a drawing player (between about 90 and 300 frames a second).</summary>
        public static int CaptureFramesPerSecond = 120;

        static void Pace(double frameStart)
        {
            if (FastFrames) return;
            // When there is no capture framerate and no positive target frame rate, frames are
            // held to 60 a second. A Unity player with targetFrameRate -1 uses its platform
            // default instead.
            int fps = Time.captureFramerate > 0 ? CaptureFramesPerSecond
                    : Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double wait = frameStart + 1.0 / fps - clock.Elapsed.TotalSeconds;
            if (wait > 0.001) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        static void Fire(Action a) { if (a != null) Guard(a); }

        // ---- init methods ----
        static void RunInitMethods(params RuntimeInitializeLoadType[] kinds)
        {
            foreach (var kind in kinds)
                foreach (var m in InitMethods())
                {
                    var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (at.loadType == kind) Guard(() => m.Invoke(null, null));
                }
        }
        static List<MethodInfo> initCache;
        static List<MethodInfo> InitMethods()
        {
            if (initCache != null) return initCache;
            var me = typeof(Engine).Assembly;
            var asms = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (var s in scenes)
                if (s.Build?.Method?.DeclaringType != null && !asms.Contains(s.Build.Method.DeclaringType.Assembly)) asms.Add(s.Build.Method.DeclaringType.Assembly);
            initCache = new List<MethodInfo>();
            foreach (var a in asms)
            {
                if (a != me && !a.GetReferencedAssemblies().Any(n => n.Name == me.GetName().Name)) continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && m.GetParameters().Length == 0) initCache.Add(m);
            }
            return initCache;
        }

        // ---- scenes ----
        internal static bool HasScene(string name) => scenes.Any(s => s.Name == name);
        internal static void RequestLoad(int index)
        {
            if (index < 0 || index >= scenes.Count) { Debug.LogError("Scene with build index " + index + " couldn't be loaded"); return; }
            pendingLoad = scenes[index];
        }
        internal static void RequestLoad(string name)
        {
            var s = scenes.FirstOrDefault(x => x.Name == name);
            if (s == null) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return; }
            pendingLoad = s;
        }

        static void LoadNow(SceneDef def)
        {
            foreach (var t in roots.ToArray())
            {
                var go = t.gameObjectRaw;
                if (go != null && !go.destroyed && go.sceneRaw.handle != DontDestroyScene.handle) DestroyGameObject(go);
            }
            FlushDestroy();
            ActiveScene = new Scene(def.Name, scenes.IndexOf(def), sceneHandle++);
            using (DeferAwake()) Guard(() => def.Build?.Invoke());
            SceneManager.RaiseLoaded(ActiveScene);
        }

        // ---- registry ----
        internal static void Register(GameObject go) { all.Add(go); roots.Add(go.transform); }
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (var go in all.ToArray()) if (!go.destroyed) yield return go;
        }
        internal static void RemoveRoot(Transform t) => roots.Remove(t);
        internal static void AddRoot(Transform t) { if (!roots.Contains(t)) roots.Add(t); }
        internal static void ReplaceRoot(Transform old, Transform now) { int i = roots.IndexOf(old); if (i >= 0) roots[i] = now; }
        internal static int RootIndex(Transform t) => roots.IndexOf(t);
        internal static IEnumerable<Transform> Roots() => roots.ToArray();

        // ---- waking ----
        sealed class Deferral : IDisposable
        {
            public void Dispose()
            {
                if (--deferDepth > 0) return;
                var list = deferred.ToArray();
                deferred.Clear();
                foreach (var c in list) WakeComponent(c);
            }
        }
        /// <summary>While building a scene or a copy, components wake only when the whole lot is in place.</summary>
        internal static IDisposable DeferAwake() { deferDepth++; return new Deferral(); }

        /// <summary>Awake (once) then OnEnable, if the object is active in the hierarchy.</summary>
        internal static void WakeComponent(Component c)
        {
            if (c == null || c.destroyed || c.gameObjectRaw == null) return;
            if (deferDepth > 0) { if (!deferred.Contains(c)) deferred.Add(c); return; }
            var go = c.gameObjectRaw;
            if (!go.activeInHierarchy) return;
            var mb = c as MonoBehaviour;
            if (!c.awoken)
            {
                c.awoken = true;
                if (mb != null)
                {
                    mb.messages = Messages.For(mb);
                    behaviours.Add(mb);
                    if (mb.messages.Awake != null) Guard(mb.messages.Awake);
                    if (c.destroyed || !go.activeInHierarchy) return;
                }
            }
            if (c.enableCalled || !c.EnabledFlag) return;
            c.enableCalled = true;
            if (mb != null)
            {
                if (!mb.started && !startQueue.Contains(mb)) startQueue.Add(mb);
                if (mb.messages.OnEnable != null) Guard(mb.messages.OnEnable);
            }
            else Guard(c.OnEngineEnable);
        }

        internal static void DisableComponent(Component c)
        {
            if (!c.enableCalled) return;
            c.enableCalled = false;
            if (c is MonoBehaviour mb) { if (mb.messages.OnDisable != null) Guard(mb.messages.OnDisable); }
            else Guard(c.OnEngineDisable);
        }

        /// <summary>Wakes every component in the tree that is now active, parents first.</summary>
        internal static void ActivateTree(GameObject go)
        {
            if (go == null || go.destroyed) return;
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) WakeComponent(c);
            foreach (var ch in go.transform.children.ToArray())
                if (ch.gameObjectRaw.activeSelfRaw) ActivateTree(ch.gameObjectRaw);
        }

        /// <summary>OnDisable for the tree that just went inactive; its coroutines stop.</summary>
        internal static void DeactivateTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                DisableComponent(c);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var ch in go.transform.children.ToArray()) DeactivateTree(ch.gameObjectRaw);
        }

        static void RunStarts()
        {
            for (int guard = 0; startQueue.Count > 0 && guard < 100; guard++)
            {
                var list = startQueue.ToArray();
                startQueue.Clear();
                foreach (var mb in list)
                {
                    if (mb.destroyed || mb.started) continue;
                    if (!mb.isActiveAndEnabled) { continue; }
                    mb.started = true;
                    if (mb.messages.Start != null) Guard(mb.messages.Start);
                    else if (mb.messages.StartRoutine != null)
                    {
                        IEnumerator e = null;
                        Guard(() => e = mb.messages.StartRoutine());
                        if (e != null && !mb.destroyed && mb.gameObjectRaw.activeInHierarchy) mb.StartCoroutine(e);
                    }
                }
            }
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }
        internal static void DestroyLater(Object o, float at) => destroyLater.Add((o, at));

        static void FlushDestroy()
        {
            for (int i = destroyLater.Count - 1; i >= 0; i--)
                if (Time.time >= destroyLater[i].at) { QueueDestroy(destroyLater[i].obj); destroyLater.RemoveAt(i); }
            while (destroyQueue.Count > 0)
            {
                var list = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in list) if (!o.destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            o.DestroyInternal();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            if (go.activeInHierarchy) DeactivateTree(go);
            DestroyTree(go);
            var t = go.transform;
            if (t.parentRaw != null) t.parentRaw.children.Remove(t);
            else roots.Remove(t);
            t.parentRaw = null;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Teardown(c);
            foreach (var ch in go.transform.children.ToArray()) DestroyTree(ch.gameObjectRaw);
            go.destroyed = true;
            all.Remove(go);
            roots.Remove(go.transform);
        }

        static void Teardown(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                CancelInvoke(mb, null);
                if (c.awoken && mb.messages.OnDestroy != null) Guard(mb.messages.OnDestroy);
                behaviours.Remove(mb);
                startQueue.Remove(mb);
            }
            else Guard(c.OnEngineDestroy);
            c.destroyed = true;
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Transform) { Debug.LogError("Can't destroy Transform component of '" + c.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); return; }
            if (c.destroyed) return;
            DisableComponent(c);
            Teardown(c);
            c.gameObjectRaw.components.Remove(c);
        }

        // ---- coroutines ----
        internal static void StartRoutine(Coroutine c)
        {
            routines.Add(c);
            c.Advance();
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var c in routines.ToArray())
            {
                if (c.Done) { routines.Remove(c); continue; }
                var owner = c.Owner;
                if (owner == null || owner.destroyed || !owner.gameObjectRaw.activeInHierarchy) { c.Stop(); routines.Remove(c); continue; }
                if (c.ReadyToResume(endOfFrame)) c.Advance();
                if (c.Done) routines.Remove(c);
            }
        }

        // ---- invoke ----
        sealed class InvokeEntry { public MonoBehaviour Target; public string Method; public float At; public float Repeat; }
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
            => invokes.Add(new InvokeEntry { Target = mb, Method = method, At = Time.time + Mathf.Max(0f, time), Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => invokes.RemoveAll(e => e.Target == (object)mb && (method == null || e.Method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => invokes.Any(e => e.Target == (object)mb && (method == null || e.Method == method));

        static void RunInvokes()
        {
            foreach (var e in invokes.ToArray())
            {
                if (e.Target == null || e.Target.destroyed) { invokes.Remove(e); continue; }
                if (Time.time < e.At) continue;
                if (e.Repeat > 0f) e.At += e.Repeat; else invokes.Remove(e);
                if (!e.Target.gameObjectRaw.activeInHierarchy) continue;
                var m = FindMethod(e.Target.GetType(), e.Method, 0);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + e.Target.GetType().Name + "." + e.Method + " couldn't be called."); continue; }
                Guard(() => m.Invoke(e.Target, null));
            }
        }

        // ---- message lookup ----
        /// <summary>Finds an instance method by name on the type or its bases, public or not.
        /// argCount -1 takes zero or one parameter.</summary>
        internal static MethodInfo FindMethod(Type t, string name, int argCount)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    int n = m.GetParameters().Length;
                    if (argCount < 0 ? n <= 1 : n == argCount) return m;
                }
            return null;
        }

        /// <summary>The message methods a behaviour declares, bound to it once.</summary>
        internal sealed class Messages
        {
            public Action Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public Func<IEnumerator> StartRoutine;
            public Action<bool> OnApplicationPause;
            static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();
            static readonly string[] names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit", "OnApplicationPause" };

            internal static Messages For(MonoBehaviour mb)
            {
                var t = mb.GetType();
                if (!cache.TryGetValue(t, out var ms))
                {
                    ms = new MethodInfo[names.Length];
                    for (int i = 0; i < names.Length; i++) ms[i] = FindMethod(t, names[i], names[i] == "OnApplicationPause" ? 1 : 0);
                    cache[t] = ms;
                }
                var r = new Messages();
                Action A(int i) => ms[i] != null && ms[i].ReturnType == typeof(void) ? (Action)ms[i].CreateDelegate(typeof(Action), mb) : null;
                r.Awake = A(0); r.OnEnable = A(1); r.Update = A(3); r.LateUpdate = A(4);
                r.OnDisable = A(5); r.OnDestroy = A(6); r.OnApplicationQuit = A(7);
                if (ms[2] != null)
                {
                    if (ms[2].ReturnType == typeof(void)) r.Start = A(2);
                    else if (typeof(IEnumerator).IsAssignableFrom(ms[2].ReturnType)) { var m = ms[2]; r.StartRoutine = () => (IEnumerator)m.Invoke(mb, null); }
                }
                if (ms[8] != null && ms[8].GetParameters()[0].ParameterType == typeof(bool)) r.OnApplicationPause = (Action<bool>)ms[8].CreateDelegate(typeof(Action<bool>), mb);
                return r;
            }
        }

        // ---- errors ----
        /// <summary>A script's exception is logged and the frame goes on, as in a player.</summary>
        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e); }
        }
    }
}
