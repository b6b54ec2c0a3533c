// Stand-in for the Unity engine (a host program that can't be had here): the player loop (Awake,
// OnEnable, Start, Update, coroutines, LateUpdate, OnGUI, OnDisable, OnDestroy), Time, scenes and
// RuntimeInitializeOnLoadMethod. `Host` is the face the console player (stubs/Player) and tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _p; public WaitUntil(Func<bool> p) { _p = p; }
        public override bool keepWaiting => !_p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _p; public WaitWhile(Func<bool> p) { _p = p; }
        public override bool keepWaiting => _p();
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double _until;
        public float waitTime { get; set; }
        /// <summary>
        /// The deadline is fixed at construction in this stub, and later changes to waitTime are
        /// ignored. Unity starts counting waitTime when the coroutine first checks keepWaiting.
        /// </summary>
        public WaitForSecondsRealtime(float t) { waitTime = t; _until = Time.realtimeSinceStartupAsDouble + t; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < _until;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool _done;
        internal Action _onDone;
        public bool isDone => _done;
        public float progress => _done ? 1f : 0f;
        /// <summary>
        /// Ignored in this stub: the scene activates when the load runs, and progress goes straight
        /// from 0 to 1. Unity holds the load at 0.9 until this is true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Finish()
        {
            if (_done) return;
            _done = true;
            _onDone?.Invoke();
            completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _wait;
        int _yieldFrame;
        double _until;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; _stack.Push(routine); }
        internal void Stop() { Done = true; Owner?._coroutines.Remove(this); }

        internal bool Ready(bool endOfFrame)
        {
            if (Done) return false;
            switch (_wait)
            {
                case null: return !endOfFrame && Time.frameCount > _yieldFrame;
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.timeAsDouble >= _until;
                case Coroutine c: return c.Done;
                case AsyncOperation a: return a.isDone;
                case IEnumerator e: return !e.MoveNext();
                // WaitForFixedUpdate and any other object resume as yield null does. This loop has
                // no fixed step and never calls FixedUpdate, unlike Unity.
                default: return !endOfFrame && Time.frameCount > _yieldFrame;
            }
        }

        internal void Step()
        {
            while (!Done)
            {
                if (_stack.Count == 0) { Stop(); return; }
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (!more) { _stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) { _wait = null; _yieldFrame = Time.frameCount; return; }
                _wait = y;
                _yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) _until = Time.timeAsDouble + w.Seconds;
                return;
            }
        }
    }

    public static class Time
    {
        internal static double _time, _unscaled, _realAtFrame, _levelStart;
        internal static int _frame;
        internal static float _dt = 1f / 60f;
        internal static readonly Stopwatch _watch = Stopwatch.StartNew();
        internal static double _watchAtFrame;
        public static float timeScale { get; set; } = 1f;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        /// <summary>
        /// deltaTime is whatever the host passes to Frame, and maximumDeltaTime and
        /// captureDeltaTime are never applied in this stub. smoothDeltaTime equals deltaTime here.
        /// Unity measures the frame time and clamps it to maximumDeltaTime.
        /// </summary>
        public static float deltaTime => _dt * timeScale;
        public static float unscaledDeltaTime => _dt;
        public static float smoothDeltaTime => _dt * timeScale;
        public static float unscaledTime => (float)_unscaled;
        public static double unscaledTimeAsDouble => _unscaled;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)_time;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount => _frame;
        public static float timeSinceLevelLoad => (float)(_time - _levelStart);
        public static double realtimeSinceStartupAsDouble => _realAtFrame + (_watch.Elapsed.TotalSeconds - _watchAtFrame);
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static float captureDeltaTime { get; set; }
        internal static void Advance(float dt)
        {
            double real = realtimeSinceStartupAsDouble;
            _dt = dt;
            _frame++;
            _time += dt * timeScale;
            _unscaled += dt;
            // Real time moves forward by at least dt each frame, so it runs ahead of the wall
            // clock when frames are stepped faster than dt. Unity's realtimeSinceStartup is
            // wall-clock time.
            _realAtFrame = Math.Max(_realAtFrame + dt, real);
            _watchAtFrame = _watch.Elapsed.TotalSeconds;
        }
    }

    /// <summary>Unity's main-thread context: work posted to it (await continuations) runs in the player loop.</summary>
    internal sealed class MainThreadContext : System.Threading.SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> _q = new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();
        readonly int _thread = Environment.CurrentManagedThreadId;
        public override void Post(System.Threading.SendOrPostCallback d, object state) => _q.Enqueue((d, state));
        public override void Send(System.Threading.SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == _thread) { d(state); return; }
            using var done = new System.Threading.ManualResetEventSlim();
            _q.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
            done.Wait();
        }
        public override System.Threading.SynchronizationContext CreateCopy() => this;
        internal void Drain()
        {
            int n = _q.Count;
            while (n-- > 0 && _q.TryDequeue(out var w))
            {
                try { w.Item1(w.Item2); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    /// <summary>The face of the player loop that the console player and the tests drive.</summary>
    public static class Host
    {
        /// <summary>Where Debug output, OpenURL and Quit go; the player prints them.</summary>
        public static Action<string> Output = s => Console.WriteLine(s);
        public static bool QuitRequested { get; internal set; }
        public static readonly List<string> OpenedUrls = new List<string>();
        public static Assembly Game { get; private set; }

        /// <summary>Points the stand-in at a data folder (persistentDataPath, PlayerPrefs) and a screen size.</summary>
        public static void Configure(string dataDir, int width = 1280, int height = 720)
        {
            Application.Configure(dataDir);
            Screen.SetSize(width, height);
            PlayerPrefs.Load();
        }

        /// <summary>Runs the game's RuntimeInitializeOnLoadMethod hooks of the given kind.</summary>
        public static void RunInitializers(Assembly game, RuntimeInitializeLoadType type)
        {
            Game = game;
            foreach (var t in SafeTypes(game))
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != type || m.GetParameters().Length != 0) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
        }
        internal static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        /// <summary>Starts the game as Unity would: BeforeSceneLoad hooks, the first scene, AfterSceneLoad hooks.</summary>
        public static void Boot(Assembly game, string firstScene)
        {
            Game = game;
            Loop.Context = new MainThreadContext();
            System.Threading.SynchronizationContext.SetSynchronizationContext(Loop.Context);
            RunInitializers(game, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadNow(firstScene, LoadSceneMode.Single);
            RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame(float dt = 1f / 60f) => Loop.Frame(dt);

        /// <summary>Queues an IMGUI/input event for the next frame.</summary>
        public static void Queue(Event e) => Loop.Pending.Add(e);

        /// <summary>Ends the run as Unity's quit does: quitting hooks, OnApplicationQuit, OnDisable, OnDestroy.</summary>
        public static void Shutdown()
        {
            Application.RaiseQuitting();
            foreach (var mb in Loop.Behaviours.ToArray()) Loop.Invoke(mb, "OnApplicationQuit", null);
            foreach (var g in Loop.Objects.Where(o => o.transform.parent == null).ToArray()) Loop.DestroyNow(g);
            Loop.Forget();
            PlayerPrefs.Save();
        }
    }

    internal static class Loop
    {
        internal static MainThreadContext Context;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Component> Others = new List<Component>();
        internal static readonly List<Event> Pending = new List<Event>();
        static readonly List<Coroutine> _routines = new List<Coroutine>();
        static readonly List<Object> _toDestroy = new List<Object>();
        static readonly List<(double at, Action a)> _later = new List<(double, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly object _laterLock = new object();

        internal static void Register(GameObject g) => Objects.Add(g);

        /// <summary>The run is over: work still waiting on the loop (posted continuations, timers)
        /// is dropped, and the scene hooks go with it (a new boot installs its own).</summary>
        internal static void Forget()
        {
            if (System.Threading.SynchronizationContext.Current == Context) System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            Context = null;
            lock (_laterLock) _later.Clear();
            _routines.Clear();
            Pending.Clear();
            SceneManager.Forget();
        }
        internal static void Unregister(GameObject g) => Objects.Remove(g);

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Behaviours.Add(mb);
                if (mb.gameObject.activeInHierarchy) Wake(mb);
            }
            else Others.Add(c);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb._awoken)
            {
                mb._awoken = true;
                Invoke(mb, "Awake", null);
            }
            if (mb.enabled && !mb._onEnabled && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy)
            {
                mb._onEnabled = true;
                Invoke(mb, "OnEnable", null);
            }
        }

        internal static void ActiveChanged(GameObject g, bool now)
        {
            foreach (var c in g._components.OfType<MonoBehaviour>().ToArray())
            {
                if (now) Wake(c);
                else
                {
                    foreach (var r in c._coroutines.ToArray()) r.Stop();
                    if (c._onEnabled) { c._onEnabled = false; Invoke(c, "OnDisable", null); }
                }
            }
            foreach (Transform ch in g.transform)
                if (ch.gameObject.activeSelf) ActiveChanged(ch.gameObject, now);
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool now)
        {
            if (now) Wake(mb);
            else if (mb._onEnabled) { mb._onEnabled = false; Invoke(mb, "OnDisable", null); }
        }

        internal static void QueueDestroy(Object o) { if (!_toDestroy.Contains(o)) _toDestroy.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o)) return;
            if (o is MonoBehaviour mb)
            {
                foreach (var r in mb._coroutines.ToArray()) r.Stop();
                if (mb._onEnabled) { mb._onEnabled = false; Invoke(mb, "OnDisable", null); }
                if (mb._awoken) Invoke(mb, "OnDestroy", null);
                Behaviours.Remove(mb);
            }
            else if (o is Component c) Others.Remove(c);
            if (o is Transform t) { DestroyNow(t.gameObject); return; }
            o.OnDestroyInternal();
        }

        internal static void Later(float seconds, Action a)
        {
            lock (_laterLock) _later.Add((Time.timeAsDouble + seconds, a));
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            if (typeof(T) == typeof(GameObject) || typeof(T).IsAssignableFrom(typeof(GameObject)))
                return Objects.Where(g => Object.IsAlive(g) && (includeInactive || g.activeInHierarchy)).OfType<T>().ToList();
            var l = new List<T>();
            foreach (var g in Objects.ToArray())
                if (Object.IsAlive(g) && (includeInactive || g.activeInHierarchy))
                    l.AddRange(g._components.Where(c => Object.IsAlive(c)).OfType<T>()
                        .Where(c => includeInactive || !(c is Behaviour b) || b.enabled));
            if (typeof(Object).IsAssignableFrom(typeof(T))) l.AddRange(Assets.All.OfType<T>());
            return l;
        }

        internal static MethodInfo Method(Type t, string name)
        {
            var key = (t, name);
            if (_methods.TryGetValue(key, out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            _methods[key] = m;
            return m;
        }

        internal static object InvokeResult(MonoBehaviour mb, string name, object arg)
        {
            var m = Method(mb.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException is ExitGUIException) throw ex.InnerException;
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
        }

        internal static void Invoke(MonoBehaviour mb, string name, object arg)
        {
            var r = InvokeResult(mb, name, arg);
            if (r is IEnumerator e && (name == "Start" || name == "Awake" || name == "OnEnable")) Start(mb, e);
        }

        internal static Coroutine Start(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) return null;
            var c = new Coroutine(mb, routine);
            mb?._coroutines.Add(c);
            _routines.Add(c);
            c.Step();
            return c;
        }

        static bool Live(MonoBehaviour mb) => Object.IsAlive(mb) && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            SceneManager.ProcessPending();
            var events = Pending.ToList();
            Pending.Clear();
            InputState.BeginFrame(events);

            foreach (var mb in Behaviours.ToArray())
                if (Live(mb) && !mb._started) { mb._started = true; Invoke(mb, "Start", null); }
            foreach (var mb in Behaviours.ToArray())
                if (Live(mb) && mb._started) Invoke(mb, "Update", null);
            Context?.Drain();
            RunRoutines(false);
            List<(double at, Action a)> due;
            lock (_laterLock)
            {
                due = _later.Where(x => x.at <= Time.timeAsDouble).ToList();
                _later.RemoveAll(x => x.at <= Time.timeAsDouble);
            }
            foreach (var d in due) { try { d.a(); } catch (Exception ex) { Debug.LogException(ex); } }
            Net.Pump();
            foreach (var mb in Behaviours.ToArray())
                if (Live(mb) && mb._started) Invoke(mb, "LateUpdate", null);

            foreach (var cam in Camera.allCameras) cam.Render();
            foreach (var e in events)
            {
                Gui(new Event(EventType.Layout) { mousePositionScreen = e.mousePositionScreen });
                Gui(e);
            }
            GUIRecord.BeginRepaint();
            Gui(new Event(EventType.Layout) { mousePositionScreen = InputState.MouseGui });
            Gui(new Event(EventType.Repaint) { mousePositionScreen = InputState.MouseGui });
            GUIRecord.EndRepaint();

            RunRoutines(true);
            // Queued Destroy calls are carried out only here, after LateUpdate, rendering and
            // OnGUI, so a destroyed object still gets those calls this frame. Unity destroys after
            // the Update loop and before rendering.
            foreach (var o in _toDestroy.ToArray()) DestroyNow(o);
            _toDestroy.Clear();
            _routines.RemoveAll(r => r.Done);
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var r in _routines.ToArray())
            {
                if (r.Done) continue;
                if (r.Owner != null && (!Object.IsAlive(r.Owner) || !r.Owner.gameObject.activeInHierarchy)) { r.Stop(); continue; }
                if (r.Ready(endOfFrame)) r.Step();
            }
        }

        static void Gui(Event e)
        {
            foreach (var mb in Behaviours.ToArray())
            {
                if (!Live(mb) || !mb._started) continue;
                var m = Method(mb.GetType(), "OnGUI");
                if (m == null) continue;
                Event.current = e.Copy();
                GUI.BeginFrame(mb.GetInstanceID());
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException ex) when (ex.InnerException is ExitGUIException) { }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                finally { GUI.EndFrame(); }
                if (Event.current.type == EventType.Used) e.type = EventType.Used;
            }
            Event.current = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int _handle;
        internal string _name;
        public string name => _name;
        /// <summary>
        /// Always built from the scene name in this stub, not taken from the scene's real asset
        /// path as in Unity.
        /// </summary>
        public string path => "Assets/Scenes/" + _name + ".unity";
        public int handle => _handle;
        /// <summary>
        /// Build indices are given in the order IndexOf first sees each name. An unknown name is
        /// added to the list instead of giving -1, which Unity returns for a scene outside the
        /// build settings.
        /// </summary>
        public int buildIndex => SceneManager.IndexOf(_name);
        public bool isLoaded => _handle != 0;
        public bool IsValid() => _handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var h = _handle;
            return Loop.Objects.Where(g => Object.IsAlive(g) && g.transform.parent == null && g._scene._handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        static Scene _active;
        static int _handles;
        static (string name, LoadSceneMode mode, AsyncOperation op)? _pending;
        static readonly List<string> _names = new List<string>();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// At most one scene exists in this stub. An additive load still replaces the active scene,
        /// GetSceneAt ignores its index, and GetSceneByName finds only the active scene. Unity
        /// tracks every loaded scene.
        /// </summary>
        public static int sceneCount => _active.IsValid() ? 1 : 0;
        public static int sceneCountInBuildSettings => _names.Count;

        internal static void Forget() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; _pending = null; }

        internal static int IndexOf(string n) { int i = _names.IndexOf(n); if (i < 0) { _names.Add(n); i = _names.Count - 1; } return i; }
        public static Scene GetActiveScene() => _active;
        public static Scene GetSceneAt(int i) => _active;
        public static Scene GetSceneByName(string n) => _active.name == n ? _active : default;
        /// <summary>
        /// Accepts any scene and always returns true in this stub; Unity returns false for a scene
        /// that is not loaded.
        /// </summary>
        public static bool SetActiveScene(Scene s) { _active = s; return true; }
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// Only one request waits for the next frame, so a later call replaces an earlier one,
        /// whose AsyncOperation then never finishes. Unity carries out each request.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode) { _pending = (name, mode, null); }
        /// <summary>
        /// An index beyond the known names loads a scene named by the number in this stub; Unity
        /// reports an error instead.
        /// </summary>
        public static void LoadScene(int index) => LoadScene(index < _names.Count ? _names[index] : index.ToString());
        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            _pending = (name, mode, op);
            return op;
        }
        /// <summary>
        /// Finishes at once and unloads nothing in this stub: no objects are destroyed and
        /// sceneUnloaded is not raised, unlike in Unity.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string name) { var op = new AsyncOperation(); op.Finish(); return op; }

        internal static void ProcessPending()
        {
            if (_pending == null) return;
            var p = _pending.Value;
            _pending = null;
            LoadNow(p.name, p.mode);
            p.op?.Finish();
        }

        internal static void LoadNow(string name, LoadSceneMode mode)
        {
            var old = _active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Loop.Objects.Where(o => o.transform.parent == null && !o._keep).ToArray()) Loop.DestroyNow(g);
                if (old.IsValid()) sceneUnloaded?.Invoke(old);
            }
            _active = new Scene { _handle = ++_handles, _name = name };
            IndexOf(name);
            Time._levelStart = Time._time;
            Host.Output?.Invoke("[scene] " + name);
            activeSceneChanged?.Invoke(old, _active);
            sceneLoaded?.Invoke(_active, mode);
        }
    }
}
