// Stand-in for the Unity engine (a host program that can't be had here): GUILayout as a plain one-pass
// layout (elements take their content size, or the size their options give, stacked in groups; the
// expanding ones share what the Layout pass left over) over the GUI controls in Gui.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum K { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly K Kind; internal readonly float Value;
        internal GUILayoutOption(K k, float v) { Kind = k; Value = v; }
    }

    public static class GUILayoutUtility
    {
        static Rect _last;
        internal static void SetLast(Rect r) { _last = r; }
        public static Rect GetLastRect() => _last;
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) => GUILayout.Next(w, h, o);
        public static Rect GetRect(float w, float h, GUIStyle s, params GUILayoutOption[] o) => GUILayout.Next(w, h, o);
        /// <summary>
        /// Only the minimum width and height are used; both maxima are ignored, whereas Unity can
        /// size the rect anywhere between each minimum and maximum.
        /// </summary>
        public static Rect GetRect(float minW, float maxW, float minH, float maxH, params GUILayoutOption[] o) => GUILayout.Next(minW, minH, o);
        public static Rect GetRect(float minW, float maxW, float minH, float maxH, GUIStyle s, params GUILayoutOption[] o) => GUILayout.Next(minW, minH, o);
        public static Rect GetRect(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { var z = (s ?? GUI.skin.label).CalcSize(c); return GUILayout.Next(z.x, z.y, o); }
        /// <summary>
        /// The width is always 100 here, with the height derived from it, while Unity stretches the
        /// rect to the available width and keeps the aspect ratio.
        /// </summary>
        public static Rect GetAspectRect(float aspect, params GUILayoutOption[] o) { var r = GUILayout.Next(100, 100 / aspect, o); return r; }
    }

    public static class GUILayout
    {
        const float Gap = 4f;
        sealed class Group
        {
            public Rect Rect; public bool Horizontal; public float Cx, Cy, W, H; public int Clips;
            public int Id; public float Fixed; public int Expanders;
        }
        // What the Layout pass measured of each group (its fixed widths in a row, heights in a column,
        // and how many elements expand), so the other passes share the spare room out as Unity's layout does.
        static readonly Dictionary<(int, int), (float fixedSize, int expanders)> _measured = new Dictionary<(int, int), (float, int)>();
        static int _groups;
        static readonly Stack<Group> _stack = new Stack<Group>();
        static Group Top => _stack.Peek();

        internal static void Reset()
        {
            _groups = 0;
            _stack.Clear();
            _stack.Push(new Group { Rect = new Rect(0, 0, Screen.width, Screen.height) });
        }

        static float Opt(GUILayoutOption[] o, GUILayoutOption.K k, float dflt)
        {
            if (o != null) foreach (var x in o) if (x != null && x.Kind == k) return x.Value;
            return dflt;
        }

        internal static Rect Next(float w, float h, GUILayoutOption[] o)
        {
            if (_stack.Count == 0) Reset();
            var g = Top;
            w = Opt(o, GUILayoutOption.K.Width, w);
            h = Opt(o, GUILayoutOption.K.Height, h);
            w = Math.Max(w, Opt(o, GUILayoutOption.K.MinWidth, 0)); w = Math.Min(w, Opt(o, GUILayoutOption.K.MaxWidth, float.MaxValue));
            h = Math.Max(h, Opt(o, GUILayoutOption.K.MinHeight, 0)); h = Math.Min(h, Opt(o, GUILayoutOption.K.MaxHeight, float.MaxValue));
            Rect r;
            if (g.Horizontal)
            {
                if (Opt(o, GUILayoutOption.K.ExpandWidth, 0) > 0) { w = Math.Max(w, Spare(g)); g.Expanders++; }
                else g.Fixed += w + Gap;
                r = new Rect(g.Rect.x + g.Cx, g.Rect.y, w, h);
                g.Cx += w + Gap; g.W = Math.Max(g.W, g.Cx - Gap); g.H = Math.Max(g.H, h);
            }
            else
            {
                if (Opt(o, GUILayoutOption.K.ExpandWidth, 0) > 0) w = Math.Max(w, g.Rect.width);
                if (Opt(o, GUILayoutOption.K.ExpandHeight, 0) > 0) { h = Math.Max(h, Spare(g)); g.Expanders++; }
                else g.Fixed += h + Gap;
                r = new Rect(g.Rect.x, g.Rect.y + g.Cy, w, h);
                g.Cy += h + Gap; g.H = Math.Max(g.H, g.Cy - Gap); g.W = Math.Max(g.W, w);
            }
            GUILayoutUtility.SetLast(r);
            return r;
        }
        static Rect Content(GUIContent c, GUIStyle s, GUILayoutOption[] o)
        {
            var z = (s ?? GUI.skin.label).CalcSize(c);
            return Next(z.x, z.y, o);
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption(GUILayoutOption.K.Width, w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(GUILayoutOption.K.Height, h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption(GUILayoutOption.K.MinWidth, w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption(GUILayoutOption.K.MaxWidth, w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption(GUILayoutOption.K.MinHeight, h);
        public static GUILayoutOption MaxHeight(float h) => new GUILayoutOption(GUILayoutOption.K.MaxHeight, h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption(GUILayoutOption.K.ExpandWidth, e ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool e) => new GUILayoutOption(GUILayoutOption.K.ExpandHeight, e ? 1 : 0);

        public static void Space(float px) => Next(Top.Horizontal ? px : 0, Top.Horizontal ? 0 : px, null);
        public static void FlexibleSpace()
        {
            // In a column this stub reserves a fixed 8-pixel gap instead of expanding to fill the
            // spare height, as Unity's flexible space does.
            if (Top.Horizontal) Next(0, 0, new[] { ExpandWidth(true) });
            else Next(0, 8, null);
        }

        // An expanding element's share of its row (or column): what the Layout pass left over after the
        // fixed elements, split among the expanding ones; before any Layout pass, the rest of the group.
        static float Spare(Group g)
        {
            float room = g.Horizontal ? g.Rect.width : g.Rect.height;
            if (Event.current != null && Event.current.type != EventType.Layout && _measured.TryGetValue((GUIUtility._base, g.Id), out var m) && m.expanders > 0)
                return Math.Max(0, (room - m.fixedSize) / m.expanders - Gap);
            return Math.Max(0, room - (g.Horizontal ? g.Cx : g.Cy));
        }
        static void Measure(Group g)
        {
            if (Event.current != null && Event.current.type == EventType.Layout) _measured[(GUIUtility._base, g.Id)] = (g.Fixed, g.Expanders);
        }

        static void Push(bool horizontal, GUILayoutOption[] o)
        {
            var r = Next(0, 0, null);
            var parent = Top;
            float w = Opt(o, GUILayoutOption.K.Width, parent.Horizontal ? parent.Rect.width - (r.x - parent.Rect.x) : parent.Rect.width);
            _stack.Push(new Group { Rect = new Rect(r.x, r.y, w, Opt(o, GUILayoutOption.K.Height, 0)), Horizontal = horizontal, Id = ++_groups });
            // undo the placeholder advance: the group's real size is added when it ends
            if (parent.Horizontal) parent.Cx -= Gap; else parent.Cy -= Gap;
        }
        static void Pop(GUILayoutOption[] o = null)
        {
            if (_stack.Count <= 1) return;
            var g = _stack.Pop();
            Measure(g);
            for (int i = 0; i < g.Clips; i++) GUI.EndGroup();
            var p = Top;
            float w = g.Rect.width > 0 && g.Clips > 0 ? g.Rect.width : g.W, h = g.Rect.height > 0 ? g.Rect.height : g.H;
            if (p.Horizontal) { p.Cx += w + Gap; p.Fixed += w; p.W = Math.Max(p.W, p.Cx - Gap); p.H = Math.Max(p.H, h); }
            else { p.Cy += h + Gap; p.Fixed += h; p.H = Math.Max(p.H, p.Cy - Gap); p.W = Math.Max(p.W, w); }
            GUILayoutUtility.SetLast(new Rect(g.Rect.x, g.Rect.y, w, h));
        }

        public static void BeginHorizontal(params GUILayoutOption[] o) => Push(true, o);
        /// <summary>
        /// The style is ignored, so no background is drawn and no padding is applied, unlike Unity,
        /// which draws the group with the given style.
        /// </summary>
        public static void BeginHorizontal(GUIStyle s, params GUILayoutOption[] o) => Push(true, o);
        public static void BeginHorizontal(string t, GUIStyle s, params GUILayoutOption[] o) => Push(true, o);
        public static void EndHorizontal() => Pop();
        public static void BeginVertical(params GUILayoutOption[] o) => Push(false, o);
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) => Push(false, o);
        public static void BeginVertical(string t, GUIStyle s, params GUILayoutOption[] o) => Push(false, o);
        public static void EndVertical() => Pop();

        public static void BeginArea(Rect r) => BeginArea(r, (GUIStyle)null);
        /// <summary>
        /// The style is never drawn or used for padding here, while Unity paints the area's
        /// background with it.
        /// </summary>
        public static void BeginArea(Rect r, GUIStyle s)
        {
            GUI.BeginGroup(r);
            _stack.Push(new Group { Rect = new Rect(0, 0, r.width, r.height), Clips = 0, Horizontal = false, Id = ++_groups });
            _areas.Push(_stack.Count);
        }
        public static void BeginArea(Rect r, string t) { GUI.Label(r, t); BeginArea(r); }
        public static void BeginArea(Rect r, string t, GUIStyle s) { GUI.Label(r, t, s); BeginArea(r); }
        public static void BeginArea(Rect r, GUIContent c, GUIStyle s) { GUI.Label(r, c, s); BeginArea(r); }
        static readonly Stack<int> _areas = new Stack<int>();
        public static void EndArea()
        {
            int depth = _areas.Count > 0 ? _areas.Pop() : _stack.Count;
            while (_stack.Count > depth) _stack.Pop();
            if (_stack.Count > 1) Measure(_stack.Pop());
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] o) => BeginScrollView(scroll, false, false, o);
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle s, params GUILayoutOption[] o) => BeginScrollView(scroll, false, false, o);
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) => BeginScrollView(scroll, false, false, o);
        /// <summary>
        /// The alwaysH and alwaysV flags and the scrollbar styles of the overloads above are
        /// ignored, unlike Unity, which shows the scrollbars on request and draws them with those
        /// styles.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysH, bool alwaysV, params GUILayoutOption[] o)
        {
            var parent = Top;
            float w = Opt(o, GUILayoutOption.K.Width, parent.Horizontal ? parent.Rect.width - parent.Cx : parent.Rect.width);
            // With no height, a scroll view in a column of known height expands, as its style does in Unity.
            bool grow = !parent.Horizontal && parent.Rect.height > 0 && Opt(o, GUILayoutOption.K.Height, 0) <= 0;
            float h = Opt(o, GUILayoutOption.K.Height, Math.Max(40f, grow ? Spare(parent) : (parent.Rect.height > 0 ? parent.Rect.height : Screen.height) - parent.Cy));
            h = Math.Max(h, Opt(o, GUILayoutOption.K.MinHeight, 0)); h = Math.Min(h, Opt(o, GUILayoutOption.K.MaxHeight, float.MaxValue));
            var r = Next(w, h, grow ? new[] { ExpandHeight(true) } : null);
            if (parent.Horizontal) parent.Cx -= w + Gap; else parent.Cy -= h + Gap;
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0, 0, r.width, 1e5f));
            _stack.Push(new Group { Rect = new Rect(0, 0, r.width, 0), Clips = 1 });
            _scrollSizes.Push(new Vector2(w, h));
            return scroll;
        }
        static readonly Stack<Vector2> _scrollSizes = new Stack<Vector2>();
        public static void EndScrollView() => EndScrollView(true);
        /// <summary>
        /// The handleScrollWheel argument has no effect in this stub, whereas Unity uses it to
        /// decide whether the view consumes scroll-wheel events.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (_stack.Count <= 1) return;
            var g = _stack.Pop();
            GUI.EndScrollView();
            var size = _scrollSizes.Count > 0 ? _scrollSizes.Pop() : new Vector2(g.W, g.H);
            var p = Top;
            if (p.Horizontal) { p.Cx += size.x + Gap; p.W = Math.Max(p.W, p.Cx - Gap); p.H = Math.Max(p.H, size.y); }
            else { p.Cy += size.y + Gap; p.H = Math.Max(p.H, p.Cy - Gap); p.W = Math.Max(p.W, size.x); }
        }

        public static void Label(string t, params GUILayoutOption[] o) => Label(new GUIContent(t), GUI.skin.label, o);
        public static void Label(string t, GUIStyle s, params GUILayoutOption[] o) => Label(new GUIContent(t), s, o);
        public static void Label(GUIContent c, params GUILayoutOption[] o) => Label(c, GUI.skin.label, o);
        /// <summary>
        /// Only space is reserved here and the texture is never drawn, unlike Unity, which draws it
        /// as a label. The styled overload below also drops its style.
        /// </summary>
        public static void Label(Texture img, params GUILayoutOption[] o) => Next(img != null ? img.width : 0, img != null ? img.height : 0, o);
        public static void Label(Texture img, GUIStyle s, params GUILayoutOption[] o) => Label(img, o);
        public static void Label(GUIContent c, GUIStyle s, params GUILayoutOption[] o) => GUI.Label(Content(c, s, o), c, s);
        public static void Box(string t, params GUILayoutOption[] o) => Label(new GUIContent(t), GUI.skin.box, o);
        public static void Box(string t, GUIStyle s, params GUILayoutOption[] o) => Label(new GUIContent(t), s, o);
        public static void Box(GUIContent c, GUIStyle s, params GUILayoutOption[] o) => Label(c, s, o);
        public static bool Button(string t, params GUILayoutOption[] o) => Button(new GUIContent(t), GUI.skin.button, o);
        public static bool Button(string t, GUIStyle s, params GUILayoutOption[] o) => Button(new GUIContent(t), s, o);
        public static bool Button(GUIContent c, params GUILayoutOption[] o) => Button(c, GUI.skin.button, o);
        public static bool Button(Texture img, params GUILayoutOption[] o) => Button(new GUIContent(img), GUI.skin.button, o);
        public static bool Button(Texture img, GUIStyle s, params GUILayoutOption[] o) => Button(new GUIContent(img), s, o);
        public static bool Button(GUIContent c, GUIStyle s, params GUILayoutOption[] o) => GUI.Button(Content(c, s ?? GUI.skin.button, o), c, s);
        public static bool RepeatButton(string t, params GUILayoutOption[] o) => GUI.RepeatButton(Content(new GUIContent(t), GUI.skin.button, o), new GUIContent(t), GUI.skin.button);
        public static bool RepeatButton(string t, GUIStyle s, params GUILayoutOption[] o) => GUI.RepeatButton(Content(new GUIContent(t), s, o), new GUIContent(t), s);
        public static bool Toggle(bool v, string t, params GUILayoutOption[] o) => Toggle(v, new GUIContent(t), GUI.skin.toggle, o);
        public static bool Toggle(bool v, string t, GUIStyle s, params GUILayoutOption[] o) => Toggle(v, new GUIContent(t), s, o);
        public static bool Toggle(bool v, GUIContent c, params GUILayoutOption[] o) => Toggle(v, c, GUI.skin.toggle, o);
        public static bool Toggle(bool v, GUIContent c, GUIStyle s, params GUILayoutOption[] o) => GUI.Toggle(Content(c, s, o), v, c, s);
        public static string TextField(string t, params GUILayoutOption[] o) => TextField(t, -1, GUI.skin.textField, o);
        public static string TextField(string t, int max, params GUILayoutOption[] o) => TextField(t, max, GUI.skin.textField, o);
        public static string TextField(string t, GUIStyle s, params GUILayoutOption[] o) => TextField(t, -1, s, o);
        public static string TextField(string t, int max, GUIStyle s, params GUILayoutOption[] o)
        {
            // Unity's text field style stretches: with no width option the field takes its group's width.
            bool sized = o != null && o.Any(x => x != null && (x.Kind == GUILayoutOption.K.Width || x.Kind == GUILayoutOption.K.MaxWidth || x.Kind == GUILayoutOption.K.ExpandWidth));
            if (!sized && (s ?? GUI.skin.textField).stretchWidth) o = (o ?? new GUILayoutOption[0]).Append(ExpandWidth(true)).ToArray();
            var r = Next(Math.Max(60f, (s ?? GUI.skin.textField).CalcSize(new GUIContent(t)).x), GUIStyle.LineH(s) + 6, o);
            return GUI.Edit(r, t, max, s ?? GUI.skin.textField, false, '\0');
        }
        public static string PasswordField(string t, char mask, params GUILayoutOption[] o)
            => GUI.Edit(Next(Math.Max(60f, GUI.skin.textField.CalcSize(new GUIContent(t)).x), GUIStyle.LineH(GUI.skin.textField) + 6, o), t, -1, GUI.skin.textField, false, mask);
        public static string PasswordField(string t, char mask, GUIStyle s, params GUILayoutOption[] o)
            => GUI.Edit(Next(Math.Max(60f, s.CalcSize(new GUIContent(t)).x), GUIStyle.LineH(s) + 6, o), t, -1, s, false, mask);
        public static string TextArea(string t, params GUILayoutOption[] o) => TextArea(t, GUI.skin.textArea, o);
        /// <summary>
        /// The max argument is ignored, so typed text is not length-limited, as Unity's text area
        /// is.
        /// </summary>
        public static string TextArea(string t, int max, params GUILayoutOption[] o) => TextArea(t, GUI.skin.textArea, o);
        public static string TextArea(string t, GUIStyle s, params GUILayoutOption[] o)
        {
            var z = (s ?? GUI.skin.textArea).CalcSize(new GUIContent(t));
            var r = Next(Math.Max(120f, z.x), Math.Max(z.y, GUIStyle.LineH(s) * 3), o);
            return GUI.Edit(r, t, -1, s ?? GUI.skin.textArea, true, '\0');
        }
        public static float HorizontalSlider(float v, float a, float b, params GUILayoutOption[] o) => GUI.HorizontalSlider(Next(120, 14, o), v, a, b);
        /// <summary>
        /// The slider and thumb styles are dropped, and Unity's default slider look is not
        /// reproduced.
        /// </summary>
        public static float HorizontalSlider(float v, float a, float b, GUIStyle s, GUIStyle thumb, params GUILayoutOption[] o) => GUI.HorizontalSlider(Next(120, 14, o), v, a, b);
        public static float VerticalSlider(float v, float a, float b, params GUILayoutOption[] o) => GUI.VerticalSlider(Next(14, 120, o), v, a, b);
        public static int Toolbar(int sel, string[] texts, params GUILayoutOption[] o) => Toolbar(sel, texts, GUI.skin.button, o);
        public static int Toolbar(int sel, string[] texts, GUIStyle s, params GUILayoutOption[] o)
        {
            float w = texts.Sum(t => s.CalcSize(new GUIContent(t)).x + 8);
            return GUI.SelectionGrid(Next(w, GUIStyle.LineH(s) + 8, o), sel, texts, texts.Length, s);
        }
        public static int SelectionGrid(int sel, string[] texts, int xCount, params GUILayoutOption[] o) => SelectionGrid(sel, texts, xCount, GUI.skin.button, o);
        public static int SelectionGrid(int sel, string[] texts, int xCount, GUIStyle s, params GUILayoutOption[] o)
        {
            xCount = Math.Max(1, xCount);
            float cw = texts.Length == 0 ? 0 : texts.Max(t => s.CalcSize(new GUIContent(t)).x) + 8;
            int rows = (texts.Length + xCount - 1) / xCount;
            return GUI.SelectionGrid(Next(cw * xCount, (GUIStyle.LineH(s) + 8) * rows, o), sel, texts, xCount, s);
        }
        public delegate void WindowFunction(int id);
        /// <summary>
        /// The layout options are ignored and the window keeps the given rect, while Unity's layout
        /// window resizes to fit its contents.
        /// </summary>
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, string title, params GUILayoutOption[] o) => GUI.Window(id, r, f, title);
    }
}
