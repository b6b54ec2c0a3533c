// Stand-in for the Unity engine (a host program that can't be had here): immediate-mode GUI (GUI,
// GUILayout, GUIStyle, Event, GUIUtility). It handles mouse and key events as Unity's controls do and
// records every text it draws with its screen rect (GUIRecord); nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI without rendering anything. GUI.BeginFrame resets
    /// colours, clips, layout and the control counter before each pass, and controls then take
    /// sequential ids from GUIUtility. An Event keeps the pointer in screen pixels, and unless its
    /// local position was set, each read maps it back through GUI.matrix and the offset built up by
    /// the group and clip stack. Buttons, fields and sliders claim GUIUtility.hotControl on a press
    /// inside their rect and keyboardControl on focus, so only that control reacts to the matching
    /// release, drag or key. During Repaint every drawn text goes to GUIRecord, which keeps it only
    /// when it lies inside the current screen clip and publishes the list as LastFrame once
    /// EndRepaint follows BeginRepaint.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13,
        ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21,
        TouchDown = 30, TouchUp = 31, TouchMove = 32, TouchEnter = 33, TouchLeave = 34, TouchStationary = 35
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public enum PointerType { Mouse, Touch, Pen }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; internal set; }
        /// <summary>Where the pointer is, in GUI pixels from the top-left of the screen, before GUI.matrix.</summary>
        public Vector2 mousePositionScreen { get; set; }
        Vector2? _local;
        public Vector2 mousePosition
        {
            // Unlike Unity, which stores the local position and shifts it as groups begin and end,
            // this stub derives it on every read from the screen position through the current
            // matrix and offset. Once the property is set, the value stays fixed and no longer
            // follows groups.
            get => _local ?? GUI.ToLocal(mousePositionScreen);
            set => _local = value;
        }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; } = 1;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public string commandName { get; set; } = "";
        public PointerType pointerType { get; set; }
        public float pressure { get; set; } = 1f;
        public int displayIndex { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool capsLock => (modifiers & EventModifiers.CapsLock) != 0;
        public bool numeric => (modifiers & EventModifiers.Numeric) != 0;
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag || type == EventType.ContextClick;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public Event() { }
        public Event(EventType t) { type = t; rawType = t; }
        /// <summary>
        /// Unlike Unity's copy, pressure and displayIndex are not copied, so the new event keeps
        /// the defaults 1 and 0.
        /// </summary>
        public Event(Event o)
        {
            type = o.type; rawType = o.rawType; mousePositionScreen = o.mousePositionScreen; _local = o._local; delta = o.delta;
            button = o.button; clickCount = o.clickCount; keyCode = o.keyCode; character = o.character; modifiers = o.modifiers;
            commandName = o.commandName; pointerType = o.pointerType;
        }
        internal Event Copy() => new Event(this);
        public void Use() { type = EventType.Used; }
        public EventType GetTypeForControl(int id)
        {
            if (GUIUtility.hotControl != 0 && GUIUtility.hotControl != id && (type == EventType.MouseUp || type == EventType.MouseDrag)) return EventType.Ignore;
            return type;
        }
        public static Event KeyboardEvent(string key)
        {
            var e = new Event(EventType.KeyDown);
            if (Enum.TryParse(key, true, out KeyCode k)) e.keyCode = k;
            else if (key.Length == 1) { e.character = key[0]; e.keyCode = KeyCode.None; }
            return e;
        }
        /// <summary>
        /// Always 0 in this stub, whereas Unity returns how many events wait in its queue.
        /// </summary>
        public static int GetEventCount() => 0;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Native, Keyboard, Passive }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent o) { text = o.text; image = o.image; tooltip = o.tooltip; }
        /// <summary>
        /// Builds a new instance on every read, whereas Unity's none is one shared object.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Of(string s) => new GUIContent(s);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => LineH(this);
        public bool isHeightDependantOnWidth => wordWrap && fixedHeight == 0f;

        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            if (o == null) return;
            name = o.name; font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment;
            wordWrap = o.wordWrap; richText = o.richText; clipping = o.clipping; imagePosition = o.imagePosition;
            padding = Copy(o.padding); margin = Copy(o.margin); border = Copy(o.border); overflow = Copy(o.overflow);
            contentOffset = o.contentOffset; fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight;
            stretchWidth = o.stretchWidth; stretchHeight = o.stretchHeight;
            normal = CopyS(o.normal); hover = CopyS(o.hover); active = CopyS(o.active); focused = CopyS(o.focused);
            onNormal = CopyS(o.onNormal); onHover = CopyS(o.onHover); onActive = CopyS(o.onActive); onFocused = CopyS(o.onFocused);
        }
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        static GUIStyleState CopyS(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background, scaledBackgrounds = s.scaledBackgrounds };
        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string name) => GUI.skin.GetStyle(name);

        internal static float FontPx(GUIStyle s)
        {
            int fs = s?.fontSize ?? 0;
            if (fs <= 0) fs = s?.font != null && s.font.fontSize > 0 ? s.font.fontSize : 13;
            return fs;
        }
        internal static float LineH(GUIStyle s) => (float)Math.Ceiling(FontPx(s) * 1.2f);
        internal static float CharW(GUIStyle s) => FontPx(s) * ((s?.fontStyle ?? FontStyle.Normal) == FontStyle.Bold ? 0.6f : 0.55f);
        internal static string Plain(GUIStyle s, string t) => t == null ? "" : (s == null || s.richText) ? GUIRecord.StripTags(t) : t;

        /// <summary>
        /// Sizes come from a fixed width per character (0.55 of the font size, 0.6 when bold) and a
        /// line height of 1.2 times the size, not from real font metrics as in Unity. For example,
        /// "Hello" in the button style at the default 13 px is 5 * 7.15 + 12 = 47.75 wide and
        /// ceil(15.6) + 6 = 22 high, so the result is (48, 22).
        /// </summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string t = Plain(this, c?.text);
            var lines = t.Split('\n');
            float w = lines.Max(l => l.Length) * CharW(this);
            float h = lines.Length * LineH(this);
            if (c?.image != null) { w += c.image.width; h = Math.Max(h, c.image.height); }
            w += padding.horizontal; h += padding.vertical;
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2((float)Math.Ceiling(w), (float)Math.Ceiling(h));
        }
        public float CalcHeight(GUIContent c, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            return Lines(Plain(this, c?.text), width - padding.horizontal) * LineH(this) + padding.vertical;
        }
        internal int Lines(string t, float width)
        {
            int n = 0;
            float cw = CharW(this);
            int per = width > cw ? (int)(width / cw) : 1;
            foreach (var line in t.Split('\n'))
            {
                if (!wordWrap || line.Length <= per) { n++; continue; }
                int col = 0, rows = 1;
                foreach (var word in line.Split(' '))
                {
                    int len = word.Length + (col > 0 ? 1 : 0);
                    if (col + len > per && col > 0) { rows++; col = word.Length; }
                    else col += len;
                    while (col > per) { rows++; col -= per; }
                }
                n += rows;
            }
            return Math.Max(1, n);
        }
        public void CalcMinMaxWidth(GUIContent c, out float min, out float max) { min = max = CalcSize(c).x; }
        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(contentSize.x + padding.horizontal, contentSize.y + padding.vertical);
        public void Draw(Rect r, GUIContent c, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { if (Event.current?.type == EventType.Repaint) GUIRecord.Add(c?.text, r, false); }
        public void Draw(Rect r, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect r, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(r, new GUIContent(text), isHover, isActive, on, hasKeyboardFocus);
        public void Draw(Rect r, GUIContent c, int controlId) => Draw(r, c, false, false, false, false);
        public void Draw(Rect r, GUIContent c, int controlId, bool on) => Draw(r, c, false, false, on, false);
        public void DrawCursor(Rect r, GUIContent c, int id, int index) { }
        public void DrawWithTextSelection(Rect r, GUIContent c, int id, int first, int last) => Draw(r, c, id);
        public Vector2 GetCursorPixelPosition(Rect r, GUIContent c, int index)
            => new Vector2(r.x + padding.left + Math.Min(index, Plain(this, c?.text).Length) * CharW(this), r.y + padding.top);
        public int GetCursorStringIndex(Rect r, GUIContent c, Vector2 pos)
            => Mathf.Clamp((int)((pos.x - r.x - padding.left) / CharW(this)), 0, Plain(this, c?.text).Length);
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = Color.white;
        public float cursorFlashSpeed { get; set; } = -1f;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
    }

    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", padding = new RectOffset(8, 8, 18, 8) };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider", fixedHeight = 12 };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 12 };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider", fixedWidth = 12 };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb", fixedHeight = 12 };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar", fixedHeight = 15 };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb" };
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar", fixedWidth = 15 };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();
        /// <summary>
        /// Only these twelve built-in styles and customStyles are searched, so the scrollbar
        /// styles, which Unity's skin also finds by name, give null here.
        /// </summary>
        public GUIStyle FindStyle(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            foreach (var s in new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, scrollView })
                if (string.Equals(s.name, n, StringComparison.OrdinalIgnoreCase)) return s;
            return customStyles.FirstOrDefault(s => s != null && string.Equals(s.name, n, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A missing name quietly gives a fresh GUIStyle.none here, whereas Unity also logs an
        /// error for it.
        /// </summary>
        public GUIStyle GetStyle(string n) => FindStyle(n) ?? GUIStyle.none;
    }

    /// <summary>One text the GUI drew, with where it stands on the screen.</summary>
    public readonly struct GUIText
    {
        public readonly string Text;
        public readonly Rect ScreenRect;
        public readonly bool Control;
        public readonly bool Enabled;
        public GUIText(string text, Rect rect, bool control, bool enabled) { Text = text; ScreenRect = rect; Control = control; Enabled = enabled; }
        public override string ToString() => $"{(Control ? "[" + (Enabled ? "" : "x") + "]" : "   ")} \"{Text}\" @ ({ScreenRect.x:0},{ScreenRect.y:0} {ScreenRect.width:0}x{ScreenRect.height:0})";
    }

    /// <summary>Every text the GUI drew in the last full frame (the Repaint pass), in drawing order.</summary>
    public static class GUIRecord
    {
        static List<GUIText> _building = new List<GUIText>();
        static bool _open;
        public static IReadOnlyList<GUIText> LastFrame { get; private set; } = new List<GUIText>();
        internal static void BeginRepaint() { _building = new List<GUIText>(); _open = true; }
        internal static void EndRepaint() { LastFrame = _building; _open = false; }
        static readonly Regex _tags = new Regex("<(/?)(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        public static string StripTags(string s) => s == null ? "" : _tags.Replace(s, "");
        internal static void Add(string text, Rect local, bool control)
        {
            if (!_open || string.IsNullOrEmpty(text)) return;
            var r = GUI.ToScreen(local);
            var clip = GUI.ScreenClip;
            if (!r.Overlaps(clip)) return;
            _building.Add(new GUIText(StripTags(text), r, control, GUI.enabled));
        }
        /// <summary>The newest drawn text containing <paramref name="text"/>, controls before plain text.</summary>
        public static GUIText? Find(string text)
        {
            GUIText? best = null;
            foreach (var t in LastFrame)
                if (t.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 && (best == null || t.Control || !best.Value.Control)) best = t;
            return best;
        }
    }

    public class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        internal static int _hot, _kb, _base, _next;
        public static int hotControl { get => _hot; set => _hot = value; }
        public static int keyboardControl { get => _kb; set => _kb = value; }
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// Always false and 1 here, whereas Unity reports open modal windows and the display
        /// scaling.
        /// </summary>
        public static bool hasModalWindow => false;
        public static float pixelsPerPoint => 1f;
        internal static void BeginFrame(int owner) { _base = (owner & 0x7FFF) << 16; _next = 0; }
        /// <summary>
        /// An id is the frame base plus a running count. The focus type, hint and rect taken by the
        /// other overloads are ignored, so an id depends only on call order, unlike Unity, which
        /// also keys ids on the hint.
        /// </summary>
        public static int GetControlID(FocusType f) => _base + ++_next;
        public static int GetControlID(FocusType f, Rect r) => GetControlID(f);
        public static int GetControlID(int hint, FocusType f) => GetControlID(f);
        public static int GetControlID(int hint, FocusType f, Rect r) => GetControlID(f);
        public static int GetControlID(GUIContent c, FocusType f) => GetControlID(f);
        public static void ExitGUI() => throw new ExitGUIException();
        public static Vector2 GUIToScreenPoint(Vector2 p) => (Vector2)GUI.ToScreen(new Rect(p, Vector2.zero)).position;
        public static Rect GUIToScreenRect(Rect r) => GUI.ToScreen(r);
        public static Vector2 ScreenToGUIPoint(Vector2 p) => GUI.ToLocal(p);
        public static Rect ScreenToGUIRect(Rect r) { var a = GUI.ToLocal(r.min); var b = GUI.ToLocal(r.max); return Rect.MinMaxRect(a.x, a.y, b.x, b.y); }
        /// <summary>
        /// Each call creates a new object and the query below always gives null, whereas Unity
        /// keeps one state object per id and returns it again.
        /// </summary>
        public static object GetStateObject(Type t, int id) => Activator.CreateInstance(t);
        public static object QueryStateObject(Type t, int id) => null;
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            var m = Matrix4x4.TRS(pivot, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            var m = Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }

    public static class GUI
    {
        struct Clip { public Vector2 Offset; public Rect Screen; }
        static readonly Stack<Clip> _clips = new Stack<Clip>();
        static Vector2 _offset;
        static Rect _screenClip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        static GUISkin _skin;
        static readonly Dictionary<string, int> _named = new Dictionary<string, int>();
        static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        static string _nextName, _focusWanted;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get => _skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => _skin = value; }
        internal static Rect ScreenClip => _screenClip;

        internal static void BeginFrame(int owner)
        {
            GUIUtility.BeginFrame(owner);
            matrix = Matrix4x4.identity; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            enabled = true; changed = false; depth = 0;
            _clips.Clear(); _offset = Vector2.zero; _screenClip = new Rect(0, 0, Screen.width, Screen.height);
            GUILayout.Reset();
            _nextName = null;
        }
        internal static void EndFrame() { }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            var p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0));
            return new Vector2(p.x, p.y) - _offset;
        }
        internal static Rect ToScreen(Rect local)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(local.xMin + _offset.x, local.yMin + _offset.y, 0));
            var b = matrix.MultiplyPoint3x4(new Vector3(local.xMax + _offset.x, local.yMax + _offset.y, 0));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
        static Vector2 ScreenMouse => Event.current?.mousePositionScreen ?? Vector2.zero;
        internal static bool Hit(Rect local)
        {
            var e = Event.current;
            return e != null && local.Contains(e.mousePosition) && _screenClip.Contains(ScreenMouse);
        }

        static void PushClip(Rect local, Vector2 scroll)
        {
            _clips.Push(new Clip { Offset = _offset, Screen = _screenClip });
            var sr = ToScreen(local);
            _screenClip = Rect.MinMaxRect(Math.Max(sr.xMin, _screenClip.xMin), Math.Max(sr.yMin, _screenClip.yMin),
                Math.Min(sr.xMax, _screenClip.xMax), Math.Min(sr.yMax, _screenClip.yMax));
            _offset = _offset + local.position - scroll;
        }
        static void PopClip()
        {
            if (_clips.Count == 0) return;
            var c = _clips.Pop();
            _offset = c.Offset; _screenClip = c.Screen;
        }
        public static void BeginGroup(Rect r) => PushClip(r, Vector2.zero);
        public static void BeginGroup(Rect r, GUIStyle s) => PushClip(r, Vector2.zero);
        public static void BeginGroup(Rect r, string text, GUIStyle s) { Label(r, text, s); PushClip(r, Vector2.zero); }
        public static void BeginGroup(Rect r, GUIContent c, GUIStyle s) { Label(r, c, s); PushClip(r, Vector2.zero); }
        public static void EndGroup() => PopClip();
        public static void BeginClip(Rect r) => PushClip(r, Vector2.zero);
        /// <summary>
        /// The render offset and the reset flag are ignored.
        /// </summary>
        public static void BeginClip(Rect r, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset) => PushClip(r, -scrollOffset);
        public static void EndClip() => PopClip();

        public static Vector2 BeginScrollView(Rect pos, Vector2 scroll, Rect view) => BeginScrollView(pos, scroll, view, false, false);
        public static Vector2 BeginScrollView(Rect pos, Vector2 scroll, Rect view, GUIStyle h, GUIStyle v) => BeginScrollView(pos, scroll, view, false, false);
        /// <summary>
        /// Scrollbars are neither drawn nor draggable, and the always-show flags and styles are
        /// ignored. Only the wheel scrolls, by 20 pixels per unit of delta clamped to the view, and
        /// it is handled here rather than in EndScrollView as in Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Rect pos, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV, GUIStyle h = null, GUIStyle v = null, GUIStyle bg = null)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Hit(pos))
            {
                float maxY = Math.Max(0, view.height - pos.height), maxX = Math.Max(0, view.width - pos.width);
                scroll = new Vector2(Mathf.Clamp(scroll.x + e.delta.x * 20f, 0, maxX), Mathf.Clamp(scroll.y + e.delta.y * 20f, 0, maxY));
                e.Use();
            }
            PushClip(pos, scroll - view.position);
            return scroll;
        }
        public static void EndScrollView() => PopClip();
        /// <summary>
        /// The argument is ignored, because the wheel was already handled in BeginScrollView.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) => PopClip();
        /// <summary>
        /// Does nothing here, whereas Unity scrolls the enclosing scroll views to show the rect.
        /// </summary>
        public static void ScrollTo(Rect r) { }

        public static void SetNextControlName(string n) { _nextName = n; }
        internal static int Control(FocusType f)
        {
            int id = GUIUtility.GetControlID(f);
            if (_nextName != null)
            {
                _named[_nextName] = id; _names[id] = _nextName;
                if (_focusWanted == _nextName) { GUIUtility.keyboardControl = id; _focusWanted = null; }
                _nextName = null;
            }
            else _names.Remove(id);   // names outlive the pass, as Unity's do: a control asks for its own before it draws
            return id;
        }
        public static void FocusControl(string n)
        {
            if (n != null && _named.TryGetValue(n, out int id)) GUIUtility.keyboardControl = id;
            else GUIUtility.keyboardControl = 0;
            _focusWanted = n;
        }
        public static string GetNameOfFocusedControl() => _names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";
        /// <summary>
        /// These window calls do nothing here, so windows never move, gain focus or change order.
        /// </summary>
        public static void FocusWindow(int id) { }
        public static void BringWindowToFront(int id) { }
        public static void UnfocusWindow() { }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }

        // ---- drawing (nothing is rendered; text is recorded) ----
        public static void Label(Rect r, string t) => Label(r, t, skin.label);
        public static void Label(Rect r, string t, GUIStyle s) => Label(r, new GUIContent(t), s);
        public static void Label(Rect r, GUIContent c) => Label(r, c, skin.label);
        public static void Label(Rect r, Texture img) { }
        public static void Label(Rect r, Texture img, GUIStyle s) { }
        public static void Label(Rect r, GUIContent c, GUIStyle s)
        {
            if (Event.current?.type == EventType.Repaint) GUIRecord.Add(c?.text, r, false);
        }
        public static void Box(Rect r, string t) => Label(r, t, skin.box);
        public static void Box(Rect r, string t, GUIStyle s) => Label(r, t, s);
        public static void Box(Rect r, GUIContent c) => Label(r, c, skin.box);
        public static void Box(Rect r, GUIContent c, GUIStyle s) => Label(r, c, s);
        public static void Box(Rect r, Texture img) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect, Color c, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect, Color c, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect, Color c, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv, bool alphaBlend) { }

        // ---- controls ----
        public static bool Button(Rect r, string t) => Button(r, new GUIContent(t), skin.button);
        public static bool Button(Rect r, string t, GUIStyle s) => Button(r, new GUIContent(t), s);
        public static bool Button(Rect r, GUIContent c) => Button(r, c, skin.button);
        public static bool Button(Rect r, Texture img) => Button(r, new GUIContent(img), skin.button);
        public static bool Button(Rect r, Texture img, GUIStyle s) => Button(r, new GUIContent(img), s);
        public static bool Button(Rect r, GUIContent c, GUIStyle s)
        {
            int id = Control(FocusType.Passive);
            var e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0; e.Use();
                        if (Hit(r)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    GUIRecord.Add(c?.text, r, true);
                    break;
            }
            return false;
        }
        public static bool RepeatButton(Rect r, string t) => RepeatButton(r, new GUIContent(t), skin.button);
        public static bool RepeatButton(Rect r, string t, GUIStyle s) => RepeatButton(r, new GUIContent(t), s);
        public static bool RepeatButton(Rect r, GUIContent c, GUIStyle s)
        {
            int id = Control(FocusType.Passive);
            var e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && enabled && Hit(r)) { GUIUtility.hotControl = id; e.Use(); return true; }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            if (e.type == EventType.Repaint) GUIRecord.Add(c?.text, r, true);
            return GUIUtility.hotControl == id && Hit(r);
        }
        public static bool Toggle(Rect r, bool v, string t) => Toggle(r, v, new GUIContent(t), skin.toggle);
        public static bool Toggle(Rect r, bool v, string t, GUIStyle s) => Toggle(r, v, new GUIContent(t), s);
        public static bool Toggle(Rect r, bool v, GUIContent c) => Toggle(r, v, c, skin.toggle);
        public static bool Toggle(Rect r, bool v, GUIContent c, GUIStyle s) => Button(r, c, s) ? !v : v;
        public static int Toolbar(Rect r, int sel, string[] texts) => Toolbar(r, sel, texts, skin.button);
        public static int Toolbar(Rect r, int sel, string[] texts, GUIStyle s) => SelectionGrid(r, sel, texts, texts.Length, s);
        public static int Toolbar(Rect r, int sel, GUIContent[] cs) => SelectionGrid(r, sel, cs, cs.Length, skin.button);
        public static int SelectionGrid(Rect r, int sel, string[] texts, int xCount) => SelectionGrid(r, sel, texts, xCount, skin.button);
        public static int SelectionGrid(Rect r, int sel, string[] texts, int xCount, GUIStyle s)
            => SelectionGrid(r, sel, texts.Select(t => new GUIContent(t)).ToArray(), xCount, s);
        public static int SelectionGrid(Rect r, int sel, GUIContent[] cs, int xCount, GUIStyle s)
        {
            if (cs.Length == 0) return sel;
            xCount = Math.Max(1, xCount);
            int rows = (cs.Length + xCount - 1) / xCount;
            float w = r.width / xCount, h = r.height / rows;
            for (int i = 0; i < cs.Length; i++)
                if (Button(new Rect(r.x + (i % xCount) * w, r.y + (i / xCount) * h, w, h), cs[i], s)) sel = i;
            return sel;
        }

        public static string TextField(Rect r, string t) => TextField(r, t, -1, skin.textField);
        public static string TextField(Rect r, string t, int max) => TextField(r, t, max, skin.textField);
        public static string TextField(Rect r, string t, GUIStyle s) => TextField(r, t, -1, s);
        public static string TextField(Rect r, string t, int max, GUIStyle s) => Edit(r, t, max, s, false, '\0');
        public static string TextArea(Rect r, string t) => Edit(r, t, -1, skin.textArea, true, '\0');
        public static string TextArea(Rect r, string t, int max) => Edit(r, t, max, skin.textArea, true, '\0');
        public static string TextArea(Rect r, string t, GUIStyle s) => Edit(r, t, -1, s, true, '\0');
        public static string TextArea(Rect r, string t, int max, GUIStyle s) => Edit(r, t, max, s, true, '\0');
        public static string PasswordField(Rect r, string t, char mask) => Edit(r, t, -1, skin.textField, false, mask);
        public static string PasswordField(Rect r, string t, char mask, int max) => Edit(r, t, max, skin.textField, false, mask);
        public static string PasswordField(Rect r, string t, char mask, GUIStyle s) => Edit(r, t, -1, s, false, mask);
        public static string PasswordField(Rect r, string t, char mask, int max, GUIStyle s) => Edit(r, t, max, s, false, mask);

        /// <summary>
        /// There is no caret or selection, unlike Unity's text editor. Typing always appends,
        /// Backspace drops the last character, and arrows, Delete, copy and paste do nothing.
        /// Return adds a newline only in text areas. For example, "ab" with max 2 and the key 'c'
        /// becomes "abc" and is then cut back to "ab", so changed stays false.
        /// </summary>
        internal static string Edit(Rect r, string t, int max, GUIStyle s, bool multi, char mask)
        {
            t ??= "";
            int id = Control(FocusType.Keyboard);
            var e = Event.current;
            if (e == null) return t;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(r)) { GUIUtility.keyboardControl = id; GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id || !enabled) break;
                    string before = t;
                    if (e.keyCode == KeyCode.Backspace) { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
                    else if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n') && multi) t += "\n";
                    else if (e.character >= ' ' && e.character != '\u007f') t += e.character;
                    else break;
                    if (max > 0 && t.Length > max) t = t.Substring(0, max);
                    if (t != before) changed = true;
                    e.Use();
                    break;
                case EventType.Repaint:
                    GUIRecord.Add(mask != '\0' ? new string(mask, t.Length) : t, r, true);
                    break;
            }
            return t;
        }

        public static float HorizontalSlider(Rect r, float v, float left, float right) => Slider(r, v, left, right, true);
        public static float HorizontalSlider(Rect r, float v, float left, float right, GUIStyle s, GUIStyle thumb) => Slider(r, v, left, right, true);
        public static float VerticalSlider(Rect r, float v, float top, float bottom) => Slider(r, v, top, bottom, false);
        public static float VerticalSlider(Rect r, float v, float top, float bottom, GUIStyle s, GUIStyle thumb) => Slider(r, v, top, bottom, false);
        /// <summary>
        /// Styles are ignored and no thumb is tracked. A press or drag sets the value straight from
        /// the pointer's share of the rect, so x 30 in a rect starting at 10 with width 80 over
        /// 0..100 gives 25.
        /// </summary>
        internal static float Slider(Rect r, float v, float a, float b, bool horizontal)
        {
            int id = Control(FocusType.Passive);
            var e = Event.current;
            if (e == null) return v;
            float At() { var p = e.mousePosition; float t = horizontal ? (p.x - r.x) / Math.Max(1f, r.width) : (p.y - r.y) / Math.Max(1f, r.height); return a + (b - a) * Mathf.Clamp01(t); }
            if (e.type == EventType.MouseDown && enabled && Hit(r)) { GUIUtility.hotControl = id; e.Use(); changed = true; return At(); }
            if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id) { e.Use(); changed = true; return At(); }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return v;
        }
        /// <summary>
        /// Treated as a plain slider from left to right minus size.
        /// </summary>
        public static float HorizontalScrollbar(Rect r, float v, float size, float left, float right) => Slider(r, v, left, right - size, true);
        public static float VerticalScrollbar(Rect r, float v, float size, float top, float bottom) => Slider(r, v, top, bottom - size, false);

        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect r, WindowFunction f, string title) => Window(id, r, f, new GUIContent(title), skin.window);
        public static Rect Window(int id, Rect r, WindowFunction f, string title, GUIStyle s) => Window(id, r, f, new GUIContent(title), s);
        /// <summary>
        /// The window function runs at once inside a group at r, and the rect comes back unchanged.
        /// Unity instead calls window functions later in the pass and returns the rect after any
        /// dragging.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction f, GUIContent title, GUIStyle s)
        {
            Label(r, title, s);
            BeginGroup(r);
            try { f(id); } finally { EndGroup(); }
            return r;
        }
        /// <summary>
        /// Nothing here is modal; this is the same as Window.
        /// </summary>
        public static Rect ModalWindow(int id, Rect r, WindowFunction f, string title) => Window(id, r, f, title);
    }
}
