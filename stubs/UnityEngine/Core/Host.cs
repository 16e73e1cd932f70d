// Stand-in for the Unity engine (UnityEngine): the player loop (EngineHost, stand-in only), Time, coroutines and yield instructions, AsyncOperation. Not Unity; plain holder/logic for this program.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    // The host's handle on the loop (stand-in only; Unity has no such class). The host program and the tests
    // step frames through it; the other parts of the stand-in hook into BeginFrame/AfterUpdate/ResetHooks.
    public static partial class EngineHost
    {
        public static int Fps = 60;
        public static bool QuitRequested;
        /// A development build of the player (Debug.isDebugBuild); the host sets it.
        public static bool DevelopmentBuild;
        /// <summary>
        /// Unity's dataPath is the player's data folder, not the program's base directory used
        /// here.
        /// </summary>
        public static string DataPath = AppContext.BaseDirectory;
        /// <summary>
        /// A fixed folder under the user's home here; Unity builds this path from the company and
        /// product names.
        /// </summary>
        public static string PersistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Sytato");
        public static readonly List<string> OpenedUrls = new List<string>();
        internal static event Action BeginFrame, AfterUpdate, ResetHooks;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        // A run ends at Reset; work started in an earlier run (a request, an await) is dropped when it comes back.
        static int run;
        static MainContext ctx = new MainContext();
        static Thread main;

        public static void Post(Action a) => posted.Enqueue(a);
        internal static int Run => run;
        internal static void Post(int from, Action a) => posted.Enqueue(() => { if (from == run) a(); });
        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static bool RunUntil(Func<bool> done, float maxSeconds = 10f)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < maxSeconds) { Frame(); Thread.Sleep(1); }
            return done();
        }

        public static void Frame()
        {
            main = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(ctx);
            // Each frame advances time by exactly 1/Fps (1/60 s at the default), however long the
            // frame really took; Unity's deltaTime follows the real time between frames.
            Time.Advance(1f / Fps);
            Guard(BeginFrame);
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var a); n--) Guard(a);
            var list = behaviours.ToArray();
            foreach (var mb in list) if (Runs(mb) && !mb.started) { mb.started = true; Send(mb, "Start"); }
            // Only Start, Update and LateUpdate are sent each frame; unlike Unity, this loop never
            // calls FixedUpdate.
            foreach (var mb in list) if (Runs(mb) && mb.started) Send(mb, "Update");
            RunRoutines(false);
            Guard(AfterUpdate);
            foreach (var mb in list) if (Runs(mb) && mb.started) Send(mb, "LateUpdate");
            RunRoutines(true);
            for (int round = 0; round < 100; round++)
            {
                var due = doomed.FindAll(d => d.at <= Time.time);
                if (due.Count == 0) break;
                doomed.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due) Kill(d.obj);
            }
            behaviours.RemoveAll(b => !b);
            routines.RemoveAll(c => c.done);
            objects.RemoveAll(g => !g);
        }

        // Tests: everything destroyed at once, loop state and time back to the start, PlayerPrefs reloaded.
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go && !go.transform.parent) Kill(go);
            objects.Clear(); behaviours.Clear(); routines.Clear(); doomed.Clear();
            while (posted.TryDequeue(out _)) { }
            run++; ctx = new MainContext();
            Time.Advance(0f, true);
            QuitRequested = false; DevelopmentBuild = false;
            OpenedUrls.Clear();
            SceneManagement.SceneManager.loaded.Clear();
            Guard(ResetHooks);
            PlayerPrefs.Reload();
        }

        static bool Runs(MonoBehaviour mb) => mb && mb.enabled && mb.awoken && mb.gameObject.activeInHierarchy;
        static void Guard(Action a) { if (a == null) return; try { a(); } catch (Exception e) { Debug.LogException(e); } }

        // Unity messages found by reflection (private or public, cached per type).
        static readonly Dictionary<(Type, string), MethodInfo> msgs = new Dictionary<(Type, string), MethodInfo>();
        internal static void Send(Object o, string msg)
        {
            var key = (o.GetType(), msg);
            if (!msgs.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != null && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                msgs[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(o, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Destroy now: OnDestroy, then the object (and a GameObject's subtree) is gone.
        internal static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var ch in go.transform.children.ToArray()) Kill(ch.gameObject);
                // Only OnDestroy is sent here; Unity also sends OnDisable first to enabled
                // behaviours on an active object that is destroyed.
                foreach (var c in go.comps.ToArray()) if (c is MonoBehaviour mb && mb.awoken && mb) Send(mb, "OnDestroy");
                foreach (var c in go.comps) c.dead = true;
                go.transform.parent?.children.Remove(go.transform);
                go.dead = true;
            }
            else if (o is Component c)
            {
                // Destroying a Transform is silently ignored here; Unity refuses it too but logs
                // an error.
                if (c is Transform) return;
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                c.dead = true;
                c.gameObject.comps.Remove(c);
            }
            else o.dead = true;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator e)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(e);
            routines.Add(co);
            Step(co);
            return co;
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var co in routines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (co.endOfFrame != endOfFrame || Time.frameCount < co.readyFrame) continue;
                bool ready;
                try
                {
                    ready = co.wait switch
                    {
                        null => Time.time >= co.until,
                        CustomYieldInstruction c => !c.keepWaiting,
                        AsyncOperation op => op.isDone,
                        Coroutine other => other.done,
                        _ => true,
                    };
                }
                catch (Exception e) { Debug.LogException(e); co.done = true; continue; }
                if (ready) Step(co);
            }
        }

        // Runs the coroutine to its next yield and records what it waits for.
        static void Step(Coroutine co)
        {
            co.wait = null; co.until = 0; co.endOfFrame = false; co.readyFrame = Time.frameCount + 1;
            while (true)
            {
                var top = co.stack.Peek();
                try { if (!top.MoveNext()) { co.stack.Pop(); if (co.stack.Count == 0) { co.done = true; return; } continue; } }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                switch (top.Current)
                {
                    case WaitForSeconds w: co.until = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: co.endOfFrame = true; co.readyFrame = Time.frameCount; return;
                    case CustomYieldInstruction c: co.wait = c; return;
                    case IEnumerator inner: co.stack.Push(inner); continue;
                    case AsyncOperation op: co.wait = op; return;
                    case Coroutine other: co.wait = other; return;
                    default: return;
                }
            }
        }

        // await continuations come back to the loop through this context.
        sealed class MainContext : SynchronizationContext
        {
            readonly int born = run;
            public override void Post(SendOrPostCallback d, object state) => EngineHost.Post(born, () => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == main || main == null) { d(state); return; }
                using var ev = new ManualResetEventSlim();
                EngineHost.Post(born, () => { try { d(state); } finally { ev.Set(); } });
                ev.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public static partial class Time
    {
        static double t, ut;
        public static float time => (float)t;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime { get; private set; }
        public static double realtimeSinceStartupAsDouble => ut;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float dt, bool reset = false)
        {
            if (reset) { t = ut = 0; frameCount = 0; deltaTime = unscaledDeltaTime = 0; timeScale = 1f; return; }
            frameCount++;
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            ut += dt; t += deltaTime;
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal double until;
        internal int readyFrame;
        internal bool endOfFrame, done;
    }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float seconds; double until = -1;
        public WaitForSecondsRealtime(float time) { seconds = time; }
        public override bool keepWaiting { get { if (until < 0) until = Time.realtimeSinceStartupAsDouble + seconds; return Time.realtimeSinceStartupAsDouble < until; } }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> p;
        public WaitUntil(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => !p();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> p;
        public WaitWhile(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => p();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> done;
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        // A handler added after completion runs at once, as in Unity.
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else done += value; } remove => done -= value; }
        // Called on the main thread by whoever carries the operation out.
        internal void Finish() { isDone = true; progress = 1f; var d = done; done = null; d?.Invoke(this); }
    }
}
