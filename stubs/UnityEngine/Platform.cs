// Stand-in for the Unity engine (a host program that can't be had here): Application paths, Debug,
// PlayerPrefs kept in a file, JsonUtility, Resources (text from each part's Resources/ folder, a blank
// placeholder for missing art), Screen, audio clip data, and devices that report none.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Application, Debug, PlayerPrefs, Resources, Screen, SystemInfo, Input,
    /// audio and JsonUtility for a program run with no engine. Log text, opened URLs and quit
    /// requests go to Host. Resources are read from the Resources folders under the project root.
    /// Many members return fixed values or do nothing, and the comments mark only the places where
    /// behaviour departs from Unity's.
    /// </summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum SystemLanguage { English = 10, Unknown = 42 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ThreadPriority { Low, BelowNormal, Normal, High = 4 }

    public static class Application
    {
        static string _data = Path.GetFullPath(".player");
        static string _root;
        internal static void Configure(string dataDir)
        {
            _data = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(_data);
        }
        /// <summary>The project root: the folder holding Buddies.csproj above the running program.</summary>
        public static string ProjectRoot
        {
            get
            {
                if (_root != null) return _root;
                foreach (var start in new[] { Environment.GetEnvironmentVariable("BUDDIES_ROOT"), AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                    for (var d = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); d != null; d = d.Parent)
                        if (File.Exists(Path.Combine(d.FullName, "Buddies.csproj"))) return _root = d.FullName;
                return _root = Directory.GetCurrentDirectory();
            }
            set => _root = value;
        }
        public static string persistentDataPath => _data;
        public static string temporaryCachePath { get { var p = Path.Combine(_data, "cache"); Directory.CreateDirectory(p); return p; } }
        /// <summary>The game's data folder beside its executable: a folder of the player's data folder here.</summary>
        public static string dataPath => Path.Combine(_data, "Buddies_Data").Replace('\\', '/');
        public static string streamingAssetsPath => Path.Combine(ProjectRoot, "StreamingAssets").Replace('\\', '/');
        public static string consoleLogPath => Path.Combine(_data, "Player.log");
        /// <summary>
        /// Always LinuxPlayer here, whatever the real system is, and isEditor is always false;
        /// Unity reports the platform it actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static string version => "1.0";
        public static string unityVersion => "6000.3.24f1";
        public static string productName => "Buddies";
        public static string companyName => "Buddies";
        public static string identifier => "com.buddies.game";
        public static string absoluteURL => "";
        public static string buildGUID => "";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static event Action<bool> focusChanged;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action lowMemory;
        public static void SetStackTraceLogType(LogType t, StackTraceLogType s) { }
        public static StackTraceLogType GetStackTraceLogType(LogType t) => StackTraceLogType.ScriptOnly;
        /// <summary>
        /// Records the URL in Host.OpenedUrls and prints it instead of opening it, unlike Unity,
        /// which hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            Host.OpenedUrls.Add(url);
            Host.Output?.Invoke("[OpenURL] " + url);
        }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Unity ends the player here; this only sets Host.QuitRequested once no wantsToQuit
        /// handler refuses, and it does not raise the quitting event itself.
        /// </summary>
        public static void Quit(int code)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Any(d => !((Func<bool>)d)())) return;
            Host.Output?.Invoke("[Quit] " + code);
            Host.QuitRequested = true;
        }
        internal static void RaiseQuitting() { quitting?.Invoke(); }
        internal static void RaiseLog(string msg, string trace, LogType t)
        {
            logMessageReceived?.Invoke(msg, trace, t);
            logMessageReceivedThreaded?.Invoke(msg, trace, t);
        }
        public static bool CanStreamedLevelBeLoaded(string name) => true;
        public static bool HasUserAuthorization(UserAuthorization a) => false;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization a) { var op = new AsyncOperation(); op.Finish(); return op; }
    }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public static class Debug
    {
        public static bool isDebugBuild => true;
        public static ILogger unityLogger { get; } = new Logger();
        /// <summary>
        /// Messages always go out with an empty stack trace, and filterLogType is never consulted.
        /// Unity's logger passes a trace and drops types that the filter excludes.
        /// </summary>
        static void Emit(LogType t, object msg)
        {
            string s = msg?.ToString() ?? "Null";
            string tag = t == LogType.Log ? "[log] " : t == LogType.Warning ? "[warn] " : t == LogType.Exception ? "[exception] " : "[error] ";
            if (unityLogger.logEnabled) Host.Output?.Invoke(tag + s);
            Application.RaiseLog(s, "", t);
        }
        public static void Log(object m) => Emit(LogType.Log, m);
        public static void Log(object m, Object ctx) => Emit(LogType.Log, m);
        public static void LogFormat(string f, params object[] a) => Emit(LogType.Log, string.Format(f, a));
        public static void LogWarning(object m) => Emit(LogType.Warning, m);
        public static void LogWarning(object m, Object ctx) => Emit(LogType.Warning, m);
        public static void LogWarningFormat(string f, params object[] a) => Emit(LogType.Warning, string.Format(f, a));
        public static void LogError(object m) => Emit(LogType.Error, m);
        public static void LogError(object m, Object ctx) => Emit(LogType.Error, m);
        public static void LogErrorFormat(string f, params object[] a) => Emit(LogType.Error, string.Format(f, a));
        public static void LogException(Exception e) => Emit(LogType.Exception, e);
        public static void LogException(Exception e, Object ctx) => Emit(LogType.Exception, e);
        public static void Assert(bool c) { if (!c) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool c, object m) { if (!c) Emit(LogType.Assert, m); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
        public static void Break() { }
    }
    public interface ILogger { bool logEnabled { get; set; } LogType filterLogType { get; set; } }
    public class Logger : ILogger { public bool logEnabled { get; set; } = true; public LogType filterLogType { get; set; } = LogType.Log; }

    /// <summary>PlayerPrefs kept in a text file (prefs.txt) in the data folder.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> _v = new Dictionary<string, object>();
        static readonly object _lock = new object();
        static string File_ => Path.Combine(Application.persistentDataPath, "prefs.txt");
        internal static void Load()
        {
            lock (_lock)
            {
                _v.Clear();
                if (!File.Exists(File_)) return;
                foreach (var line in File.ReadAllLines(File_))
                {
                    var p = line.Split('\t');
                    if (p.Length != 3) continue;
                    string k = Unesc(p[1]), v = Unesc(p[2]);
                    switch (p[0])
                    {
                        case "i": _v[k] = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "f": _v[k] = float.Parse(v, CultureInfo.InvariantCulture); break;
                        default: _v[k] = v; break;
                    }
                }
            }
        }
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
        public static void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                foreach (var kv in _v)
                {
                    string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    sb.Append(t).Append('\t').Append(Esc(kv.Key)).Append('\t').Append(Esc(v)).Append('\n');
                }
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(File_, sb.ToString());
            }
        }
        /// <summary>
        /// Every set, DeleteKey and DeleteAll rewrites prefs.txt at once, whereas Unity keeps
        /// changes in memory until Save is called or the application quits.
        /// </summary>
        static void Set(string k, object v) { lock (_lock) _v[k] = v; Save(); }
        public static void SetInt(string k, int v) => Set(k, v);
        public static void SetFloat(string k, float v) => Set(k, v);
        public static void SetString(string k, string v) => Set(k, v ?? "");
        public static int GetInt(string k) => GetInt(k, 0);
        public static int GetInt(string k, int d) { lock (_lock) return _v.TryGetValue(k, out var v) && v is int i ? i : d; }
        public static float GetFloat(string k) => GetFloat(k, 0f);
        public static float GetFloat(string k, float d) { lock (_lock) return _v.TryGetValue(k, out var v) && v is float f ? f : d; }
        public static string GetString(string k) => GetString(k, "");
        public static string GetString(string k, string d) { lock (_lock) return _v.TryGetValue(k, out var v) && v is string s ? s : d; }
        public static bool HasKey(string k) { lock (_lock) return _v.ContainsKey(k); }
        public static void DeleteKey(string k) { lock (_lock) _v.Remove(k); Save(); }
        public static void DeleteAll() { lock (_lock) _v.Clear(); Save(); }
    }

    /// <summary>Loaded assets, so that FindObjectsOfType finds them as Unity does.</summary>
    internal static class Assets
    {
        internal static readonly List<Object> All = new List<Object>();
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>Resources: text and bytes from each part's Resources/ folder; art that isn't there is a blank placeholder.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();
        static IEnumerable<string> Roots()
        {
            var root = Application.ProjectRoot;
            if (!Directory.Exists(root)) yield break;
            foreach (var d in Directory.GetDirectories(root, "Buddies.*").OrderBy(x => x))
            {
                var r = Path.Combine(d, "Resources");
                if (Directory.Exists(r)) yield return r;
            }
        }
        internal static string FindFile(string path)
        {
            foreach (var r in Roots())
            {
                var full = Path.Combine(r, path.Replace('\\', '/'));
                var dir = Path.GetDirectoryName(full);
                if (!Directory.Exists(dir)) continue;
                string name = Path.GetFileName(full);
                var hit = Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta"))
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name || Path.GetFileName(f) == name);
                if (hit != null) return hit;
            }
            return null;
        }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Unity returns null for a path with no asset; this returns a blank placeholder for art
        /// types instead (see Placeholder). A texture file that fails to decode also becomes a
        /// blank 4x4 texture rather than null.
        /// </summary>
        public static Object Load(string path, Type t)
        {
            string key = t.Name + ":" + path;
            if (_cache.TryGetValue(key, out var hit) && Object.IsAlive(hit)) return hit;
            var file = FindFile(path);
            Object o = null;
            string name = Path.GetFileName(path);
            if (file != null)
            {
                var bytes = File.ReadAllBytes(file);
                if (t == typeof(Texture2D) || t == typeof(Texture) || (t == typeof(Object) && file.EndsWith(".png")))
                {
                    var tex = new Texture2D(2, 2) { name = name };
                    if (!tex.LoadImage(bytes)) tex = Blank(name);
                    o = tex;
                }
                else if (t == typeof(TextAsset) || t == typeof(Object)) o = new TextAsset(bytes, name);
                else o = Placeholder(t, name);
            }
            else o = Placeholder(t, name);
            if (o != null) { _cache[key] = o; Assets.All.Add(o); }
            return o;
        }
        static Texture2D Blank(string name) => new Texture2D(4, 4) { name = name };
        /// <summary>Missing art: a blank shader, texture, font, material, mesh or audio clip of that name; no text.</summary>
        static Object Placeholder(Type t, string name)
        {
            if (t == typeof(Shader)) return Shader.Find(name);
            if (t == typeof(Texture2D) || t == typeof(Texture)) return Blank(name);
            if (t == typeof(Font)) return new Font(name);
            if (t == typeof(Material)) return new Material(Shader.Find(name)) { name = name };
            if (t == typeof(Mesh)) return new Mesh { name = name };
            if (t == typeof(AudioClip)) return AudioClip.Create(name, 1, 1, 44100, false);
            if (t == typeof(Sprite)) return Sprite.Create(Blank(name), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var l = new List<T>();
            foreach (var r in Roots())
            {
                var dir = Path.Combine(r, path);
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta")).OrderBy(f => f))
                    if (Load(Path.Combine(path, Path.GetFileNameWithoutExtension(f)), typeof(T)) is T x) l.Add(x);
            }
            return l.ToArray();
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        /// <summary>
        /// The request is already done when it is returned, unlike Unity, where loading completes
        /// on a later frame.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type t)
        {
            var r = new ResourceRequest { asset = Load(path, t) };
            r.Finish();
            return r;
        }
        /// <summary>
        /// Always gives a placeholder of that name, not one of the built-in assets that Unity
        /// supplies.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Placeholder(typeof(T), path) as T;
        public static Object GetBuiltinResource(Type t, string path) => Placeholder(t, path);
        /// <summary>
        /// Does nothing, whereas Unity frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object o) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }

    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public int refreshRate => (int)Math.Round(refreshRateRatio.value);
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }
    public struct DisplayInfo
    {
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    public static class Screen
    {
        static int _w = 1280, _h = 720;
        internal static void SetSize(int w, int h) { _w = w; _h = h; }
        public static int width => _w;
        public static int height => _h;
        /// <summary>
        /// Fixed at 96, where Unity reports the display's actual value.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Rect safeArea => new Rect(0, 0, _w, _h);
        public static Rect[] cutouts => new Rect[0];
        public static float brightness { get; set; } = 1f;
        public static Resolution currentResolution => new Resolution { width = _w, height = _h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080, name = "Display", refreshRate = new RefreshRate { numerator = 60, denominator = 1 }, workArea = new RectInt(0, 0, 1920, 1040) };
        public static Vector2Int mainWindowPosition { get; private set; }
        public static void GetDisplayLayout(List<DisplayInfo> l) { l.Clear(); l.Add(mainWindowDisplayInfo); }
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo d, Vector2Int pos) { mainWindowPosition = pos; var op = new AsyncOperation(); op.Finish(); return op; }
        /// <summary>
        /// The new width and height apply at once, while Unity switches resolution only when the
        /// current frame ends; the refresh-rate overloads ignore the rate.
        /// </summary>
        public static void SetResolution(int w, int h, bool full) { _w = w; _h = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode m) { _w = w; _h = h; fullScreenMode = m; fullScreen = m != FullScreenMode.Windowed; }
        public static void SetResolution(int w, int h, FullScreenMode m, RefreshRate r) => SetResolution(w, h, m);
        public static void SetResolution(int w, int h, bool full, int hz) => SetResolution(w, h, full);
    }

    /// <summary>
    /// Fixed answers: the format and render-texture support queries always return true and
    /// deviceUniqueIdentifier is a constant, where Unity asks the hardware.
    /// </summary>
    public static class SystemInfo
    {
        public static string deviceModel => "Stand-in PC";
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "stand-in-device";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => 16384;
        public static int graphicsMemorySize => 0;
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "None";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool supportsAsyncGPUReadback => true;
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => true;
        public static bool supportsGyroscope => false;
        public static bool supportsAccelerometer => false;
        public static bool supportsVibration => false;
        public static bool supportsAudio => true;
        public static int maxTextureSize => 16384;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat f) => true;
        public static bool SupportsTextureFormat(TextureFormat f) => true;
        public static bool SupportsBlendingOnRenderTextureFormat(RenderTextureFormat f) => true;
        public static bool IsFormatSupported(Experimental.Rendering.GraphicsFormat f, Experimental.Rendering.FormatUsage u) => true;
        public static bool IsFormatSupported(Experimental.Rendering.GraphicsFormat f, Experimental.Rendering.GraphicsFormatUsage u) => true;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D t, Vector2 hot, CursorMode m) { }
    }
    public enum CursorMode { Auto, ForceSoftware }

    /// <summary>The device's vibration: this host has none.</summary>
    public static class Handheld { public static void Vibrate() { } }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social = 9, Search = 10 }
    /// <summary>The on-screen keyboard: a PC host has none, so it is never supported.</summary>
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool isSupported => false;
        public static bool visible => false;
        public static bool hideInput { get; set; }
        public static Rect area => Rect.zero;
        public string text { get; set; } = "";
        public bool active { get; set; }
        public Status status => Status.Done;
        public static TouchScreenKeyboard Open(string text) => new TouchScreenKeyboard { text = text };
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType t) => Open(text);
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType t, bool autocorrect) => Open(text);
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType t, bool autocorrect, bool multiline) => Open(text);
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType t, bool autocorrect, bool multiline, bool secure) => Open(text);
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType t, bool autocorrect, bool multiline, bool secure, bool alert, string placeholder = "", int limit = 0) => Open(text);
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch { public int fingerId; public Vector2 position, deltaPosition; public TouchPhase phase; public int tapCount; }

    /// <summary>The legacy input manager, fed from the same device state as the Input System.</summary>
    public static class Input
    {
        public static Vector3 mousePosition => InputSystem.Mouse.current.position.ReadValue();
        public static Vector2 mouseScrollDelta => InputSystem.Mouse.current.scroll.ReadValue();
        public static int touchCount => 0;
        public static bool touchSupported => false;
        public static bool mousePresent => true;
        public static bool multiTouchEnabled { get; set; }
        public static Touch GetTouch(int i) => throw new ArgumentOutOfRangeException(nameof(i));
        public static Touch[] touches => new Touch[0];
        public static bool anyKey => InputState.AnyKey;
        public static bool anyKeyDown => InputState.AnyKeyDown;
        public static string inputString => InputState.TypedThisFrame;
        public static bool GetMouseButton(int b) => InputState.Button(b).isPressed;
        public static bool GetMouseButtonDown(int b) => InputState.Button(b).wasPressedThisFrame;
        public static bool GetMouseButtonUp(int b) => InputState.Button(b).wasReleasedThisFrame;
        public static bool GetKey(KeyCode k) => InputState.Key(k)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode k) => InputState.Key(k)?.wasPressedThisFrame ?? false;
        public static bool GetKeyUp(KeyCode k) => InputState.Key(k)?.wasReleasedThisFrame ?? false;
        /// <summary>
        /// Input Manager axes and buttons always read 0 or false here, unlike Unity, which reads
        /// the axes configured in the project.
        /// </summary>
        public static float GetAxis(string n) => 0f;
        public static float GetAxisRaw(string n) => 0f;
        public static bool GetButton(string n) => false;
        public static bool GetButtonDown(string n) => false;
        public static Vector3 acceleration => Vector3.zero;
        public static Gyroscope gyro { get; } = new Gyroscope();
        public static LocationService location { get; } = new LocationService();
        public static Compass compass { get; } = new Compass();
        public static DeviceOrientation deviceOrientation => DeviceOrientation.Unknown;
    }
    public class Gyroscope { public bool enabled { get; set; } public Vector3 rotationRate => Vector3.zero; public Quaternion attitude => Quaternion.identity; public Vector3 gravity => Vector3.zero; public Vector3 userAcceleration => Vector3.zero; }
    public class LocationService { public bool isEnabledByUser => false; }
    public class Compass { public bool enabled { get; set; } public float magneticHeading => 0f; public float trueHeading => 0f; }
    public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    /// <summary>Audio sample data, kept for real; nothing is played to a device.</summary>
    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var c = new AudioClip { name = name, samples = Math.Max(0, lengthSamples), channels = Math.Max(1, channels), frequency = frequency };
            c._data = new float[c.samples * c.channels];
            return c;
        }
        /// <summary>
        /// The reader runs once over the whole buffer at creation, and stream and the position
        /// callback are ignored; Unity calls the reader again for a streamed clip as it plays.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback read)
        {
            var c = Create(name, lengthSamples, channels, frequency, stream);
            read?.Invoke(c._data);
            return c;
        }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback read, PCMSetPositionCallback pos)
            => Create(name, lengthSamples, channels, frequency, stream, read);
        public bool SetData(float[] data, int offsetSamples)
        {
            int o = offsetSamples * channels;
            for (int i = 0; i < data.Length && o + i < _data.Length; i++) _data[o + i] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            int o = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = o + i < _data.Length ? _data[o + i] : 0f;
            return true;
        }
    }

    /// <summary>An audio source: it keeps its clip and settings and counts as playing for the clip's length.</summary>
    public class AudioSource : Behaviour
    {
        double _until;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public int timeSamples { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Timing only, with no sound: a non-looping clip counts as playing for its length divided
        /// by the absolute pitch. For example, a 2 s clip at pitch 2 counts for 1 s. A looping one
        /// stays playing until Stop or Pause. time and timeSamples never advance, unlike Unity.
        /// </summary>
        public bool isPlaying => enabled && clip != null && (loop ? _until > 0 : Time.unscaledTimeAsDouble < _until);
        public void Play() { if (clip != null) _until = Time.unscaledTimeAsDouble + clip.length / Math.Max(0.01f, Math.Abs(pitch)); }
        /// <summary>
        /// The delay and schedule arguments are ignored, so playback counts from now, whereas Unity
        /// waits before starting.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float d) => Play();
        public void PlayScheduled(double t) => Play();
        /// <summary>
        /// Does nothing and leaves isPlaying unchanged, whereas Unity plays the clip on top of the
        /// current one.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float vol) { }
        public void Stop() { _until = 0; }
        /// <summary>
        /// Pause clears the timer just as Stop does, so UnPause restarts the clip from its
        /// beginning, whereas Unity resumes where it paused.
        /// </summary>
        public void Pause() { _until = 0; }
        public void UnPause() => Play();
        public void SetScheduledEndTime(double t) { }
        /// <summary>
        /// Always fills the buffer with zeros, where Unity returns the samples being played; the
        /// spectrum and listener versions below do the same.
        /// </summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow w) => Array.Clear(samples, 0, samples.Length);
        public static void PlayClipAtPoint(AudioClip c, Vector3 p) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float v) { }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow w) => Array.Clear(samples, 0, samples.Length);
    }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float lowpassResonanceQ { get; set; } = 1f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public class AudioReverbFilter : Behaviour { public float reverbLevel { get; set; } }
    public class AudioEchoFilter : Behaviour { public float delay { get; set; } = 500f; public float decayRatio { get; set; } = 0.5f; public float wetMix { get; set; } = 1f; public float dryMix { get; set; } = 1f; }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode; public int dspBufferSize, sampleRate, numRealVoices, numVirtualVoices;
    }
    public static class AudioSettings
    {
        static AudioConfiguration _cfg = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        public static int outputSampleRate => _cfg.sampleRate;
        public static double dspTime => Time.unscaledTimeAsDouble;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode speakerMode { get => _cfg.speakerMode; set => _cfg.speakerMode = value; }
        public static AudioConfiguration GetConfiguration() => _cfg;
        public static bool Reset(AudioConfiguration c) { _cfg = c; OnAudioConfigurationChanged?.Invoke(true); return true; }
        public static void GetDSPBufferSize(out int len, out int num) { len = _cfg.dspBufferSize; num = 4; }
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
    }

    /// <summary>The microphone: this host has no device, so there is none to record from.</summary>
    public static class Microphone
    {
        public static string[] devices => new string[0];
        public static AudioClip Start(string device, bool loop, int seconds, int freq) => null;
        public static void End(string device) { }
        public static bool IsRecording(string device) => false;
        public static int GetPosition(string device) => 0;
        public static void GetDeviceCaps(string device, out int min, out int max) { min = 0; max = 0; }
    }

    public struct WebCamDevice { public string name; public bool isFrontFacing; public string depthCameraName; public bool isAutoFocusPointSupported; }
    /// <summary>The webcam: this host has no camera device; a texture made anyway never updates.</summary>
    public sealed class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices => new WebCamDevice[0];
        public string deviceName { get; set; } = "";
        public float requestedFPS { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public bool isPlaying { get; private set; }
        public bool didUpdateThisFrame => false;
        public int videoRotationAngle => 0;
        public bool videoVerticallyMirrored => false;
        public WebCamTexture() { width = 16; height = 16; }
        public WebCamTexture(string device) : this() { deviceName = device; }
        public WebCamTexture(string device, int w, int h) : this(device) { requestedWidth = w; requestedHeight = h; }
        public WebCamTexture(string device, int w, int h, int fps) : this(device, w, h) { requestedFPS = fps; }
        public WebCamTexture(int w, int h) : this() { requestedWidth = w; requestedHeight = h; }
        public void Play() { isPlaying = false; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public Color[] GetPixels() => new Color[width * height];
        public Color32[] GetPixels32() => new Color32[width * height];
        public Color32[] GetPixels32(Color32[] buf) => buf ?? new Color32[width * height];
        public Color GetPixel(int x, int y) => Color.black;
    }

    /// <summary>JsonUtility: public and [SerializeField] fields of serializable types, as Unity writes them.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object o) => ToJson(o, false);
        public static string ToJson(object o, bool pretty)
        {
            if (o == null) return "";
            var sb = new StringBuilder();
            MiniJson.WriteObject(sb, o, pretty, 0);
            return sb.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type t)
        {
            if (string.IsNullOrEmpty(json)) return t.IsValueType ? Activator.CreateInstance(t) : null;
            var v = MiniJson.Parse(json);
            if (!(v is Dictionary<string, object>)) throw new ArgumentException("JSON parse error: not an object");
            return MiniJson.To(v, t, null);
        }
        public static void FromJsonOverwrite(string json, object target)
        {
            if (string.IsNullOrEmpty(json) || target == null) return;
            MiniJson.To(MiniJson.Parse(json), target.GetType(), target);
        }
    }

    internal static class MiniJson
    {
        internal static IEnumerable<FieldInfo> Fields(Type t)
        {
            var l = new List<FieldInfo>();
            // Compiler-generated backing fields are skipped even when marked [field:
            // SerializeField], which Unity does serialize.
            for (var k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType)
                l.InsertRange(0, k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && f.GetCustomAttribute<System.Runtime.CompilerServices.CompilerGeneratedAttribute>() == null));
            return l;
        }
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType()) && !t.GetElementType().IsArray;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
            // Fields that reference UnityEngine.Object are left out entirely, whereas Unity's
            // JsonUtility writes them as an instance ID.
            if (typeof(Object).IsAssignableFrom(t)) return false;
            return t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>() != null;
        }
        internal static void WriteObject(StringBuilder sb, object o, bool pretty, int depth)
        {
            var t = o.GetType();
            sb.Append('{');
            bool first = true;
            IEnumerable<(string, Type, object)> members = t.Namespace == "UnityEngine" && t.IsValueType
                ? t.GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => (f.Name, f.FieldType, f.GetValue(o)))
                    .Concat(t == typeof(Rect) ? new[] { ("x", typeof(float), (object)((Rect)o).x), ("y", typeof(float), ((Rect)o).y), ("width", typeof(float), ((Rect)o).width), ("height", typeof(float), ((Rect)o).height) } : new (string, Type, object)[0])
                : Fields(t).Where(f => Serializable(f.FieldType)).Select(f => (f.Name, f.FieldType, f.GetValue(o)));
            foreach (var (n, ft, v) in members)
            {
                if (!first) sb.Append(',');
                first = false;
                if (pretty) { sb.Append('\n').Append(' ', (depth + 1) * 4); }
                Str(sb, n); sb.Append(pretty ? ": " : ":");
                WriteValue(sb, v, ft, pretty, depth + 1);
            }
            if (pretty && !first) sb.Append('\n').Append(' ', depth * 4);
            sb.Append('}');
        }
        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) { Str(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { float f = (float)v; sb.Append(float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { double d = (double)v; sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "0" : d.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (var x in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 4);
                        WriteValue(sb, x, et, pretty, depth + 1);
                    }
                if (pretty && !first) sb.Append('\n').Append(' ', depth * 4);
                sb.Append(']');
                return;
            }
            if (v == null) v = Activator.CreateInstance(t);
            WriteObject(sb, v, pretty, depth);
        }
        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        internal static object Parse(string s) { int i = 0; var v = Value(s, ref i); return v; }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    var k = (string)Value(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new ArgumentException("JSON parse error: ':' expected");
                    i++;
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new ArgumentException("JSON parse error: ',' or '}' expected");
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw new ArgumentException("JSON parse error: ',' or ']' expected");
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder(); i++;
                while (i < s.Length && s[i] != '"')
                {
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        char e = s[++i];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                            default: sb.Append(e); break;
                        }
                        i++;
                    }
                    else sb.Append(s[i++]);
                }
                i++;
                return sb.ToString();
            }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (st == i) throw new ArgumentException("JSON parse error: invalid value");
            return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
        }

        internal static object To(object v, Type t, object into)
        {
            if (t == typeof(string)) return v as string ?? (v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture));
            if (t == typeof(bool)) return v is bool b ? b : v is double d0 && d0 != 0;
            if (t.IsEnum) return Enum.ToObject(t, v is double de ? (long)de : v is string es && Enum.TryParse(t, es, out var ev) ? Convert.ToInt64(ev) : 0L);
            if (t.IsPrimitive) return v is double d ? Convert.ChangeType(t == typeof(char) ? (object)(int)d : (t == typeof(float) || t == typeof(double) ? (object)d : Math.Truncate(d)), t, CultureInfo.InvariantCulture) : Activator.CreateInstance(t);
            if (t.IsArray)
            {
                var et = t.GetElementType();
                var l = v as List<object> ?? new List<object>();
                var a = Array.CreateInstance(et, l.Count);
                for (int k = 0; k < l.Count; k++) a.SetValue(To(l[k], et, null), k);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in v as List<object> ?? new List<object>()) list.Add(To(x, et, null));
                return list;
            }
            var dict = v as Dictionary<string, object>;
            object o = into ?? Activator.CreateInstance(t, true);
            if (dict == null) return o;
            if (t.Namespace == "UnityEngine" && t.IsValueType)
            {
                if (t == typeof(Rect))
                {
                    float F(string k) => dict.TryGetValue(k, out var x) && x is double dd ? (float)dd : 0f;
                    return new Rect(F("x"), F("y"), F("width"), F("height"));
                }
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (dict.TryGetValue(f.Name, out var x)) f.SetValue(o, To(x, f.FieldType, null));
                return o;
            }
            foreach (var f in Fields(t))
                if (dict.TryGetValue(f.Name, out var x) && Serializable(f.FieldType))
                    f.SetValue(o, To(x, f.FieldType, f.FieldType.IsValueType || f.FieldType == typeof(string) || f.FieldType.IsArray ? null : f.GetValue(o)));
            return o;
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>
    /// SetFloat stores nothing and GetFloat always gives 0 with true, unlike Unity, which sets and
    /// reads the mixer's exposed parameters.
    /// </summary>
    public class AudioMixer : Object { public bool SetFloat(string n, float v) => true; public bool GetFloat(string n, out float v) { v = 0; return true; } }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}
