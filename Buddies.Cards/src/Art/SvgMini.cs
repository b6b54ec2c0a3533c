/*
 * Parses a subset of SVG markup in one forward pass into a Parsed model, then turns that model
 * into coloured triangles for a caller's ITriSink. The model holds drawable items (absolute
 * command streams, resolved paints, opacities and transforms) and the gradients they use. Draw
 * maps the root viewport onto the destination rectangle. For each item, Ctx flattens curves into
 * point lists, fills them with an exact trapezoid sweep and strokes them with segment quads, joins
 * and caps; each piece is then split into solid or gradient bands, clipped to the destination and
 * fanned into triangles. Problems are tallied in the static Skipped and Faults counters instead of
 * thrown, and per-thread scratch (the Ctx and small arrays) is reused across calls.
 */
using System;
using System.Collections.Generic;

// A small SVG subset reader and CPU triangulator for card art. Unsupported constructs are dropped or
// approximated, never thrown, and each one bumps Skipped once. Draw(null, ...) draws nothing and returns 0.
namespace Buddies.Cards.Art
{
    /// <summary>
    /// Every entry point is static; per-thread scratch lives in the [ThreadStatic] fields, while
    /// Skipped, Faults and TolerancePx are plain statics shared by all callers.
    /// </summary>
    public static class SvgMini
    {
        // Counted, never thrown.
        public static int Skipped;
        /// <summary>
        /// Bumped together with Skipped only when Parse or Draw catches an exception, so it counts
        /// whole calls that were cut short; those are also included in Skipped.
        /// </summary>
        public static int Faults;

        /// <summary>
        /// Maximum flattening deviation in device pixels; Run divides it by the item's pixel scale
        /// to get a tolerance in the item's own units, e.g. 0.2 px at 4 px per unit gives 0.05
        /// units.
        /// </summary>
        public static float TolerancePx = 0.2f;

        /// <summary>
        /// Number of angular sectors a radial gradient fill is cut into; the Ctx static constructor
        /// derives its edge, midpoint and chord tables from it.
        /// </summary>
        const int SECTORS = 48;
        /// <summary>
        /// One rasterizer context per thread, created by the first Draw on that thread and reused
        /// so its scratch arrays only ever grow.
        /// </summary>
        [ThreadStatic] static Ctx _ctx;
        /// <summary>
        /// Per-thread scratch: _cv holds up to four colour-function arguments and _cp marks which
        /// of them were percentages; _tv holds up to six transform-function arguments.
        /// </summary>
        [ThreadStatic] static double[] _cv;
        [ThreadStatic] static double[] _tv;
        [ThreadStatic] static bool[] _cp;

        /// <summary>
        /// Opcodes share the float array with their coordinates: M and L are followed by x,y, Q by
        /// four numbers, C by six and Z by none, which is how Flatten steps through a stream.
        /// </summary>
        const float OM = 0f, OL = 1f, OQ = 2f, OC = 3f, OZ = 4f;   // path opcodes in Item.Cmd
        /// <summary>
        /// Control-point distance, as a fraction of the radius, that lets one cubic Bézier
        /// approximate a quarter circle; used for ellipses, circles and rounded rect corners.
        /// </summary>
        const double KAPPA = 0.5522847498307936;

        /// <summary>
        /// Powers of ten that are all exact in a double, so Num scales by them without extra
        /// rounding; larger exponents fall back to Math.Pow.
        /// </summary>
        static readonly double[] Pow10 = new double[] { 1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10,
            1e11, 1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22 };

        /// <summary>
        /// Colour keywords Color accepts, matched case-insensitively; NamedRgb holds the 0xRRGGBB
        /// value at the same index, so the two arrays must stay aligned.
        /// </summary>
        static readonly string[] Named = { "black", "white", "red", "green", "blue", "yellow", "cyan",
            "aqua", "magenta", "fuchsia", "gray", "grey", "silver", "maroon", "olive", "lime", "teal",
            "navy", "purple", "orange" };
        static readonly int[] NamedRgb = { 0x000000, 0xffffff, 0xff0000, 0x008000, 0x0000ff, 0xffff00,
            0x00ffff, 0x00ffff, 0xff00ff, 0xff00ff, 0x808080, 0x808080, 0xc0c0c0, 0x800000, 0x808000,
            0x00ff00, 0x008080, 0x000080, 0x800080, 0xffa500 };

        /// <summary>
        /// Output of Parse: viewport geometry read from the root element, the drawable items in
        /// document order and the gradients they reference. Draw only reads it, so one Parsed can
        /// be drawn any number of times.
        /// </summary>
        public sealed class Parsed
        {
            /// <summary>
            /// viewBox origin and size, meaningful only when HasVb; DocW/DocH are the root width
            /// and height in px and stay 0 when absent or not positive.
            /// </summary>
            internal double VbX, VbY, VbW, VbH, DocW, DocH;
            /// <summary>
            /// Slice picks the larger of the two axis scales instead of the smaller; NoAspect
            /// scales each axis on its own and disables alignment.
            /// </summary>
            internal bool HasVb, Slice, NoAspect;
            internal int AlignX = 1, AlignY = 1;          // Min/Mid/Max 0/1/2
            internal readonly List<Item> Items = new List<Item>();
            internal readonly List<Grad> Grads = new List<Grad>();
            public int ItemCount => Items.Count;
            /// <summary>
            /// Number of Skipped increments during the Parse call that built this object, including
            /// one for a caught fault.
            /// </summary>
            public int SkippedHere;
        }
        /// <summary>
        /// One shape ready to draw: its outline in user units, resolved paints, opacities already
        /// multiplied through its ancestors, and the transform from its user space to root units.
        /// </summary>
        internal sealed class Item
        {
            public float[] Cmd;                           // op[,x,y] stream; op in {M,L,Q,C,Z}
            public Paint Fill, Stroke;
            /// <summary>
            /// FillA and StrokeA include the inherited opacity chain but not the paint's own alpha;
            /// Width is the full stroke width and Run halves it.
            /// </summary>
            public float FillA, StrokeA, Width, Miter;
            /// <summary>
            /// Cap is butt, round or square and Join is miter, round or bevel, in that order, as
            /// set by Prop.
            /// </summary>
            public byte Cap, Join;                        // 0/1/2 and 0/1/2
            public bool EvenOdd;
            /// <summary>
            /// Affine transform applied as x' = M0*x + M2*y + M4, y' = M1*x + M3*y + M5, matching
            /// Mul and SetOut.
            /// </summary>
            public double M0, M1, M2, M3, M4, M5;         // element transform
        }
        /// <summary>
        /// A gradient definition: coordinates are bounding-box fractions unless User, in which case
        /// they are user units; the stops are added in document order by StopAttrs.
        /// </summary>
        internal sealed class Grad
        {
            public string Id;
            public bool Radial, User;
            /// <summary>
            /// Defaults are the bounding-box ones, a left-to-right vector and a centred circle of
            /// radius one half; GradAttrs replaces them when the gradient is in user space.
            /// </summary>
            public double X1, Y1, X2 = 1, Y2, Cx = 0.5, Cy = 0.5, R = 0.5;
            public float[] Off = new float[4];            // svg order, clamped non-decreasing
            public float[] Col = new float[16];           // rgba floats
            /// <summary>
            /// Stop count: Off holds N entries and Col holds 4*N floats.
            /// </summary>
            public int N;
            /// <summary>
            /// Appends a stop, clamping its offset into [0,1] and up to the previous offset;
            /// offsets 0.5 then 0.3 both store 0.5, giving a hard colour edge.
            /// </summary>
            public void AddStop(float off, float r, float g, float b, float a)
            {
                // Off and Col grow together; Col keeps four floats per stop, so its new length N*8
                // matches an Off length of N*2.
                if (N == Off.Length) { Array.Resize(ref Off, N * 2); Array.Resize(ref Col, N * 8); }
                if (off < 0f) off = 0f;
                if (off > 1f) off = 1f;
                if (N > 0 && off < Off[N - 1]) off = Off[N - 1];
                Off[N] = off; Col[N * 4] = r; Col[N * 4 + 1] = g; Col[N * 4 + 2] = b; Col[N * 4 + 3] = a;
                N++;
            }
        }
        /// <summary>
        /// A fill or stroke as parsed; for Kind 2 Ref holds the gradient id until Resolve turns it
        /// into a Grad index, a solid fallback or none.
        /// </summary>
        internal struct Paint
        {
            public byte Kind;                             // 0 none, 1 solid, 2 grad ref
            public float R, G, B, A;
            public string Ref;
            public int Grad;                              // index into Parsed.Grads
            /// <summary>
            /// When true, R, G, B and A hold the colour written after url(#id), used if the
            /// reference does not resolve.
            /// </summary>
            public bool HasFallback;
        }

        /// <summary>
        /// The current tag's attributes as offsets into the source, four ints each: name start,
        /// name length, value start, value length; ParseInto reuses one instance by resetting N.
        /// </summary>
        sealed class Attrs
        {
            public int[] A = new int[64];
            public int N;
            /// <summary>
            /// Stores one attribute's offsets, doubling the array when the next four ints would not
            /// fit.
            /// </summary>
            public void Add(int ns, int nl, int vs, int vl)
            {
                if (N * 4 + 4 > A.Length) Array.Resize(ref A, A.Length * 2);
                A[N * 4] = ns; A[N * 4 + 1] = nl; A[N * 4 + 2] = vs; A[N * 4 + 3] = vl; N++;
            }
        }
        sealed class Poly                                 // growable x,y,t arrays
        {
            /// <summary>
            /// T carries a per-vertex parameter: the gradient coordinate while painting,
            /// interpolated by Split at cut points.
            /// </summary>
            public double[] X = new double[32], Y = new double[32], T = new double[32];
            public int N;
            public void Add(double x, double y, double t)
            {
                if (N == X.Length) { Array.Resize(ref X, N * 2); Array.Resize(ref Y, N * 2); Array.Resize(ref T, N * 2); }
                X[N] = x; Y[N] = y; T[N] = t; N++;
            }
            /// <summary>
            /// Replaces the contents with a triangle (Set3) or quad (Set4); T is 0 because gradient
            /// painting recomputes it from x and y.
            /// </summary>
            public void Set3(double x0, double y0, double x1, double y1, double x2, double y2)
            { N = 0; Add(x0, y0, 0); Add(x1, y1, 0); Add(x2, y2, 0); }
            public void Set4(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
            { N = 0; Add(x0, y0, 0); Add(x1, y1, 0); Add(x2, y2, 0); Add(x3, y3, 0); }
        }

        /// <summary>
        /// Inherited drawing state of one open element; ParseInto copies the parent's state for
        /// each child and restores it from the stack on each closing tag.
        /// </summary>
        struct St
        {
            public Paint Fill, Stroke;
            /// <summary>
            /// FillOp and StrokeOp are fill-opacity and stroke-opacity as last set; Op is the
            /// product of opacity along the ancestor chain, multiplied in by Style.
            /// </summary>
            public float FillOp, StrokeOp, Op, Width, Miter;
            public byte Cap, Join;
            public byte Mode;                             // 0 render, 1 defs, 2 skip, 3 inside a gradient
            public bool EvenOdd, Hidden;
            /// <summary>
            /// The currentColor value, set by color properties and, on the root, seeded from a
            /// stroke colour.
            /// </summary>
            public float CR, CG, CB, CA;
            /// <summary>
            /// Accumulated transform from this element's user space to root units, extended by Mul
            /// for each transform attribute.
            /// </summary>
            public double M0, M1, M2, M3, M4, M5;
            /// <summary>
            /// The gradient being defined while Mode is 3, so that direct child stop elements can
            /// add stops to it.
            /// </summary>
            public Grad G;
        }

        // ================== Draw ==================

        public static int Draw(string svg, ITriSink sink, float dstX, float dstY, float dstW, float dstH)
        {
            // Parses on every call; art drawn repeatedly can be parsed once and passed to the
            // Parsed overloads.
            return Draw(Parse(svg), sink, dstX, dstY, dstW, dstH, 1f);
        }

        public static int Draw(Parsed p, ITriSink sink, float dstX, float dstY, float dstW, float dstH)
        {
            // A pxPerUnit of 1 means the flattening tolerance is judged in destination units.
            return Draw(p, sink, dstX, dstY, dstW, dstH, 1f);
        }

        /// <summary>
        /// pxPerUnit only multiplies the scale used to choose the flattening tolerance; it does not
        /// move geometry. Returns the number of triangles handed to the sink.
        /// </summary>
        public static int Draw(Parsed p, ITriSink sink, float dstX, float dstY, float dstW, float dstH, float pxPerUnit)
        {
            // The negated comparisons also reject NaN sizes; an empty target draws nothing and
            // counts nothing.
            if (p == null || sink == null || !(dstW > 0f) || !(dstH > 0f)) return 0;
            try
            {
                // A non-positive or NaN pxPerUnit becomes 1. If an exception escapes, triangles
                // already sent stay with the sink and the call reports 0.
                return (_ctx ?? (_ctx = new Ctx())).Run(p, sink, dstX, dstY, dstW, dstH, pxPerUnit > 0f ? pxPerUnit : 1f);
            }
            catch (Exception) { Skipped++; Faults++; return 0; }
        }

        // ================== Parse ==================

        public static Parsed Parse(string svg)
        {
            // Parse always returns an object, never null; on failure it holds whatever was read
            // before the fault.
            var p = new Parsed();
            // Skipped is a running total, so the count for this parse is taken as a difference.
            int before = Skipped;
            // A null string parses as empty, yielding a Parsed with no items.
            try { ParseInto(p, svg ?? ""); }
            catch (Exception) { Skipped++; Faults++; }
            p.SkippedHere = Skipped - before;
            return p;
        }

        // One forward pass over the markup, no backtracking.
        static void ParseInto(Parsed p, string s)
        {
            var at = new Attrs();
            // The first gradient with a given id wins; later gradients with the same id are parsed
            // but never referenced.
            var byId = new Dictionary<string, Grad>(StringComparer.Ordinal);
            // Saved parent states, doubled when full, so nesting depth is bounded only by memory.
            var stack = new St[32];
            int depth = 0;
            var cur = new St();
            // Initial state: opaque black fill, no stroke, width 1, miter limit 4, opaque black
            // currentColor and the identity transform, with Mode 0 (render).
            cur.Fill.Kind = 1; cur.Fill.A = 1f; cur.FillOp = cur.StrokeOp = cur.Op = 1f; cur.Width = 1f; cur.Miter = 4f; cur.CA = 1f;
            cur.M0 = 1; cur.M3 = 1;
            bool rootDone = false;
            // Shared command buffer handed to Shape for each element; each Item keeps its own copy
            // via ToArray.
            var coords = new List<float>(256);
            int i = 0, n = s.Length;
            while (i < n)
            {
                // Text between tags is ignored; a '<' that is the last character ends the scan.
                int lt = s.IndexOf('<', i);
                if (lt < 0 || lt + 1 >= n) break;
                i = lt + 1;
                char c = s[i];
                // A closing tag pops one state whatever its name, so nesting is tracked by count
                // only; an unmatched closing tag at depth 0 changes nothing.
                if (c == '/')
                {
                    int gt = s.IndexOf('>', i);
                    i = gt < 0 ? n : gt + 1;
                    if (depth > 0) cur = stack[--depth];
                    continue;
                }
                // Comments and CDATA run to their terminators, other declarations to the next '>';
                // an unterminated one consumes the rest of the input.
                if (c == '!')
                {
                    if (string.CompareOrdinal(s, i, "!--", 0, 3) == 0) { int e = s.IndexOf("-->", i + 3, StringComparison.Ordinal); i = e < 0 ? n : e + 3; }
                    else if (string.CompareOrdinal(s, i, "![CDATA[", 0, 8) == 0) { int e = s.IndexOf("]]>", i, StringComparison.Ordinal); i = e < 0 ? n : e + 3; }
                    else { int e = s.IndexOf('>', i); i = e < 0 ? n : e + 1; }
                    continue;
                }
                // Processing instructions, including an XML declaration, are skipped up to '?>'.
                if (c == '?') { int e = s.IndexOf("?>", i, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                int ns = i;
                while (i < n && IsNameChar(s[i])) i++;
                int nl = i - ns;
                // A '<' followed by a non-name character is not a tag; scanning resumes just after
                // it.
                if (nl == 0) continue;
                // Attributes from the previous tag are discarded by resetting the count.
                at.N = 0;
                bool selfClose = false;
                // Attribute loop: stops after '>' or '/>'; quoted values may contain '>' and
                // whitespace, unquoted ones end at whitespace or '>', and an unterminated quote
                // takes the rest of the input.
                for (;;)
                {
                    if (i >= n) break;
                    char d = s[i];
                    if (d == '>') { i++; break; }
                    // A '/' not followed by '>' is stepped over and the loop continues.
                    if (d == '/') { i++; if (i < n && s[i] == '>') { selfClose = true; i++; break; } continue; }
                    if (IsWs(d)) { i++; continue; }
                    int as0 = i;
                    while (i < n && s[i] != '=' && s[i] != '>' && s[i] != '/' && !IsWs(s[i])) i++;
                    int al = i - as0;
                    while (i < n && IsWs(s[i])) i++;
                    int vs = -1, vl = 0;
                    if (i < n && s[i] == '=')
                    {
                        i++;
                        while (i < n && IsWs(s[i])) i++;
                        if (i < n && (s[i] == '"' || s[i] == '\''))
                        {
                            char q = s[i++];
                            vs = i;
                            int e = s.IndexOf(q, i); if (e < 0) e = n; vl = e - vs;
                            i = e < n ? e + 1 : n;
                        }
                        else { vs = i; while (i < n && s[i] != '>' && !IsWs(s[i])) i++; vl = i - vs; }
                    }
                    // Only name=value pairs are recorded; a bare name is dropped, and when no name
                    // was read the else branch steps over one character so the loop keeps
                    // advancing.
                    if (al > 0 && vs >= 0) at.Add(as0, al, vs, vl);
                    else if (al == 0 && i < n && s[i] != '>' && s[i] != '/') i++;
                }
                // The child starts as a copy of the parent state; G is cleared so that only direct
                // children of a gradient see it.
                var ch = cur;
                ch.G = null;
                // Self-closing tags get no stack entry, so any state they set is dropped once they
                // are handled; items they produced are already stored.
                bool push = !selfClose;
                if (cur.Mode == 2) { }                    // non-rendering subtree: only nesting is tracked
                else if (Is(s, ns, nl, "svg"))
                {
                    // A nested <svg> is not supported: its subtree is skipped, counted once.
                    if (rootDone) { Skipped++; ch.Mode = 2; }
                    else { rootDone = true; RootAttrs(p, s, at, ref ch); }
                }
                else if (Is(s, ns, nl, "g") || Is(s, ns, nl, "a")) Style(s, at, ref ch, p);
                else if (Is(s, ns, nl, "defs")) { Style(s, at, ref ch, p); ch.Mode = 1; }    // no geometry items
                else if (Is(s, ns, nl, "linearGradient") || Is(s, ns, nl, "radialGradient"))
                {
                    // A first letter of 'r' marks radialGradient. GradAttrs reads the root's
                    // viewport, so a gradient placed before the root svg resolves against the
                    // 100x100 default.
                    var g = new Grad { Radial = s[ns] == 'r' };
                    GradAttrs(s, at, g, p);
                    if (g.Id != null && !byId.ContainsKey(g.Id)) byId[g.Id] = g;
                    ch.G = g;
                    // Gradients are accepted at top level or inside defs (Modes 0 and 1); anywhere
                    // else their stops are not read.
                    ch.Mode = (cur.Mode == 0 || cur.Mode == 1) ? (byte)3 : (byte)2;
                }
                else if (Is(s, ns, nl, "stop"))
                {
                    // Only a stop that is a direct child of an accepted gradient adds a stop;
                    // anything nested inside the stop is skipped.
                    if (cur.Mode == 3 && cur.G != null) StopAttrs(s, at, cur.G, ref ch);
                    ch.Mode = 2;
                }
                else if (Is(s, ns, nl, "title") || Is(s, ns, nl, "desc") || Is(s, ns, nl, "metadata")) ch.Mode = 2;
                else if (IsShape(s, ns, nl))
                {
                    // Shapes are styled and built only in render mode, so shapes inside defs or a
                    // gradient produce nothing.
                    if (cur.Mode == 0)
                    {
                        Style(s, at, ref ch, p);
                        // Hidden is inherited through the copied state: visibility on a child can
                        // clear it again, display cannot.
                        if (!ch.Hidden)
                        {
                            var it = Shape(s, ns, nl, at, ref ch, p, coords);
                            if (it != null) p.Items.Add(it);
                        }
                    }
                    // Children of a shape element, such as a title, are skipped.
                    ch.Mode = 2;
                }
                else { Skipped++; ch.Mode = 2; }          // unknown element: skipped with its subtree
                if (push)
                {
                    // The stack doubles when full before the parent state is saved.
                    if (depth == stack.Length) Array.Resize(ref stack, depth * 2);
                    stack[depth++] = cur;
                    cur = ch;
                }
            }
            // Fill refs may point FORWARD in document order, so they resolve in a second pass.
            for (int k = 0; k < p.Items.Count; k++)
            {
                var it = p.Items[k];
                // Fill and stroke are resolved the same way; a stroke that fails to resolve is
                // counted like a fill.
                Resolve(ref it.Fill, byId, p);
                Resolve(ref it.Stroke, byId, p);
            }
        }

        /// <summary>
        /// Turns a url paint into an index into p.Grads, adding each referenced gradient only once;
        /// a gradient with no stops is treated as unresolved.
        /// </summary>
        static void Resolve(ref Paint pt, Dictionary<string, Grad> byId, Parsed p)
        {
            if (pt.Kind != 2) return;
            Grad g;
            if (pt.Ref != null && byId.TryGetValue(pt.Ref, out g) && g.N > 0)
            {
                // IndexOf is a linear search, which keeps p.Grads limited to gradients that some
                // item uses, in first-use order.
                int gi = p.Grads.IndexOf(g);
                if (gi < 0) { gi = p.Grads.Count; p.Grads.Add(g); }
                pt.Grad = gi;
            }
            else if (pt.HasFallback) pt.Kind = 1;         // the url(#x) fallback colour is used, not counted
            else { Skipped++; pt.Kind = 0; }
        }

        /// <summary>
        /// Characters accepted in element names; a colon lets prefixed names through, which then
        /// match no known element and are skipped as unknown.
        /// </summary>
        static bool IsNameChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ':' || c == '_' || c == '-' || c == '.';
        }
        static bool IsWs(char c) { return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f'; }
        /// <summary>
        /// Exact, case-sensitive ordinal comparison of a source slice with a literal.
        /// </summary>
        static bool Is(string s, int st, int len, string lit)
        {
            return len == lit.Length && string.CompareOrdinal(s, st, lit, 0, len) == 0;
        }
        /// <summary>
        /// The element names that produce geometry through Shape.
        /// </summary>
        static bool IsShape(string s, int ns, int nl)
        {
            return Is(s, ns, nl, "rect") || Is(s, ns, nl, "circle") || Is(s, ns, nl, "ellipse")
                || Is(s, ns, nl, "line") || Is(s, ns, nl, "polyline") || Is(s, ns, nl, "polygon") || Is(s, ns, nl, "path");
        }
        /// <summary>
        /// Case-insensitive comparison where lit must already be lower case; only ASCII A–Z in the
        /// source are folded.
        /// </summary>
        static bool IsI(string s, int st, int len, string lit)
        {
            if (len != lit.Length) return false;
            for (int k = 0; k < len; k++)
            {
                char a = s[st + k], b = lit[k];
                if (a >= 'A' && a <= 'Z') a = (char)(a + 32);
                if (a != b) return false;
            }
            return true;
        }

        // ----- value readers over (string, start, len) slices -----

        static void Trim(string s, ref int st, ref int len)
        {
            // Narrows the slice in place past leading and trailing whitespace; an all-whitespace
            // slice ends with len 0.
            while (len > 0 && IsWs(s[st])) { st++; len--; }
            while (len > 0 && IsWs(s[st + len - 1])) len--;
        }

        // Hand-rolled decimal reader. Digits past 18 significant ones only shift the exponent; a result
        // that is not finite is rejected.
        static bool Num(string s, ref int i, int end, out double v)
        {
            // Leading whitespace and commas are skipped so repeated calls walk a list such as '1,2
            // 3'. On success i moves past the number; on failure i is left after the skipped
            // separators.
            v = 0;
            while (i < end && (IsWs(s[i]) || s[i] == ',')) i++;
            if (i >= end) return false;
            int p = i;
            bool neg = false;
            if (s[p] == '+' || s[p] == '-') { neg = s[p] == '-'; p++; }
            long acc = 0;
            int fexp = 0, dig = 0;
            bool any = false;
            while (p < end && s[p] >= '0' && s[p] <= '9')
            {
                // Leading zeros are not counted as significant; after 18 significant digits,
                // further integer digits only raise the exponent, so a 20-digit integer keeps its
                // first 18 digits with fexp 2.
                if (dig < 18) { acc = acc * 10 + (s[p] - '0'); if (acc != 0) dig++; } else fexp++;
                p++; any = true;
            }
            if (p < end && s[p] == '.')
            {
                p++;
                while (p < end && s[p] >= '0' && s[p] <= '9')
                {
                    // Each kept fraction digit lowers the exponent by one, so '1.25' becomes acc
                    // 125, fexp -2; fraction digits past the 18-digit limit are dropped.
                    if (dig < 18) { acc = acc * 10 + (s[p] - '0'); if (acc != 0) dig++; fexp--; }
                    p++; any = true;
                }
            }
            // A sign or '.' with no digits is not a number.
            if (!any) return false;
            // Exponent: an 'e' without digits is not part of the number.
            if (p < end && (s[p] == 'e' || s[p] == 'E'))
            {
                int q = p + 1;
                bool en = false;
                if (q < end && (s[q] == '+' || s[q] == '-')) { en = s[q] == '-'; q++; }
                if (q < end && s[q] >= '0' && s[q] <= '9')
                {
                    int e2 = 0;
                    // Exponent digits stop accumulating once the value reaches 10000, which keeps
                    // the int from overflowing; the result then underflows to 0 or becomes
                    // Infinity.
                    while (q < end && s[q] >= '0' && s[q] <= '9') { if (e2 < 10000) e2 = e2 * 10 + (s[q] - '0'); q++; }
                    fexp += en ? -e2 : e2;
                    p = q;
                }
            }
            // Example: '-1.5e3' gives acc 15 and fexp -1 + 3 = 2, so mag 1500 and v -1500.
            double mag = acc;
            if (fexp > 0) mag = fexp <= 22 ? mag * Pow10[fexp] : mag * Math.Pow(10, fexp);
            else if (fexp < 0) mag = -fexp <= 22 ? mag / Pow10[-fexp] : mag / Math.Pow(10, -fexp);
            v = neg ? -mag : mag;
            i = p;
            return !double.IsNaN(v) && !double.IsInfinity(v);   // "1e999" is Infinity: not a number
        }

        // A length with an optional unit, converted to px. `pct` is the base for a percentage.
        static bool Len(string s, int st, int len, double pct, out double v)
        {
            int i = st, end = st + len;
            // A non-number makes the whole length fail, and the caller keeps its previous value.
            if (!Num(s, ref i, end, out v)) return false;
            while (i < end && IsWs(s[i])) i++;
            if (i >= end) return true;
            char u0 = s[i];
            // A percentage uses pct as its 100% base; root width and height pass 0, so a
            // percentage there becomes 0 and fails their > 0 check.
            if (u0 == '%') v = v * pct / 100.0;
            else if (i + 1 < end)
            {
                char u1 = s[i + 1];
                // Absolute units convert at 96 px per inch; em and pc both become 16 px.
                if (u0 == 'p' && u1 == 'x') { }
                else if (u0 == 'p' && u1 == 't') v = v * 96.0 / 72.0;
                else if (u0 == 'p' && u1 == 'c') v = v * 16.0;
                else if (u0 == 'm' && u1 == 'm') v = v * 96.0 / 25.4;
                else if (u0 == 'c' && u1 == 'm') v = v * 96.0 / 2.54;
                else if (u0 == 'i' && u1 == 'n') v = v * 96.0;
                else if (u0 == 'e' && u1 == 'm') v = v * 16.0;
                else Skipped++;                                   // other units: value kept as is, counted
            }
            return true;
        }

        // A gradient coordinate: a percentage is a fraction unless the gradient is in user space.
        static bool GLen(string s, int st, int len, bool user, double userPct, out double v)
        {
            int i = st, end = st + len;
            if (!Num(s, ref i, end, out v)) return false;
            while (i < end && IsWs(s[i])) i++;
            // For example x2='50%' gives 0.5 in bounding-box units, or half of userPct (the
            // viewport width) in user space.
            if (i < end && s[i] == '%') v = user ? v * userPct / 100.0 : v / 100.0;
            return true;
        }

        /// <summary>
        /// Value of one hex digit in either case; returns false for anything else.
        /// </summary>
        static bool Hex1(char c, out int v)
        {
            if (c >= '0' && c <= '9') { v = c - '0'; return true; }
            if (c >= 'a' && c <= 'f') { v = c - 'a' + 10; return true; }
            if (c >= 'A' && c <= 'F') { v = c - 'A' + 10; return true; }
            v = 0; return false;
        }

        /// <summary>
        /// Reads #hex, rgb()/rgba()/hsl()/hsla(), transparent or a keyword into 0..1 floats. On a
        /// false return the outputs hold opaque black (0,0,0,1).
        /// </summary>
        static bool Color(string s, int st, int len, out float r, out float g, out float b, out float a)
        {
            r = g = b = 0f; a = 1f;
            Trim(s, ref st, ref len);
            if (len == 0) return false;
            if (s[st] == '#')
            {
                int nh = len - 1;
                if (nh != 3 && nh != 4 && nh != 6 && nh != 8) return false;
                // One hex digit per channel for 3 or 4 digits, two for 6 or 8; any other length
                // fails.
                int w = nh <= 4 ? 1 : 2;                          // "#rgba" == "#rrggbbaa"
                int[] c = { 0, 0, 0, 255 };
                // Channels are read in r, g, b order and then alpha, which stays 255 when only
                // three are given.
                for (int k = 0; k < nh / w; k++)
                {
                    int v = 0;
                    for (int q = 0; q < w; q++)
                    {
                        int h;
                        if (!Hex1(s[st + 1 + k * w + q], out h)) return false;
                        v = v * 16 + h;
                    }
                    if (w == 1) v *= 17;                          // "#fc0" == "#ffcc00"
                    c[k] = v;
                }
                r = c[0] / 255f; g = c[1] / 255f; b = c[2] / 255f; a = c[3] / 255f;
                return true;
            }
            // The function form must end with ')'; the name before '(' is matched
            // case-insensitively.
            int paren = s.IndexOf('(', st, len);
            if (paren > 0 && s[st + len - 1] == ')')
            {
                int fl = paren - st;
                bool isRgb = IsI(s, st, fl, "rgb") || IsI(s, st, fl, "rgba");
                bool isHsl = IsI(s, st, fl, "hsl") || IsI(s, st, fl, "hsla");
                if (!isRgb && !isHsl) return false;
                var v = _cv ?? (_cv = new double[4]);
                var pct = _cp ?? (_cp = new bool[4]);
                v[0] = v[1] = v[2] = 0; pct[0] = pct[1] = pct[2] = pct[3] = false; v[3] = 1;
                int p = paren + 1;
                int citem = 0, end = st + len - 1;
                // Up to four arguments separated by commas, whitespace or '/', so both
                // 'rgb(1,2,3)' and 'rgb(1 2 3 / 50%)' parse; any arguments past four are ignored.
                while (citem < 4)
                {
                    while (p < end && (IsWs(s[p]) || s[p] == ',' || s[p] == '/')) p++;
                    if (p >= end) break;
                    double d;
                    if (!Num(s, ref p, end, out d)) return false;
                    // '%' marks a percentage and 'deg' is accepted after an HSL hue; any other
                    // suffix makes the next Num call fail the colour.
                    if (p < end && s[p] == '%') { pct[citem] = true; p++; }
                    else if (p + 2 < end && isHsl && citem == 0 && s[p] == 'd' && s[p + 1] == 'e' && s[p + 2] == 'g') p += 3;
                    v[citem++] = d;
                }
                // Fewer than three arguments is not a colour.
                if (citem < 3) return false;
                // A percentage alpha is divided by 100, otherwise it is read as 0..1; either way
                // it is clamped.
                double av = pct[3] ? v[3] / 100.0 : v[3];
                a = (float)Math.Max(0.0, Math.Min(1.0, av));
                if (isRgb)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Percentage channels scale by 2.55 so 100% is 255; each channel is
                        // clamped to 0..255 and then divided down to 0..1.
                        double z = pct[k] ? v[k] * 2.55 : v[k];
                        v[k] = Math.Max(0.0, Math.Min(255.0, z)) / 255.0;
                    }
                    r = (float)v[0]; g = (float)v[1]; b = (float)v[2];
                }
                else                                        // HSL->RGB, hue normalized into [0,1)
                {
                    // Hue in degrees wraps into [0,1), e.g. -90 becomes 270/360 = 0.75; saturation
                    // and lightness are divided by 100 whether or not '%' was written.
                    double h = (v[0] % 360 + 360) % 360 / 360.0;
                    double ss = Math.Max(0.0, Math.Min(1.0, v[1] / 100.0));
                    double l = Math.Max(0.0, Math.Min(1.0, v[2] / 100.0));
                    // Standard HSL conversion: q and p2 are the high and low channel levels, and
                    // HueC picks each channel from the hue offset by a third.
                    double q = l < 0.5 ? l * (1 + ss) : l + ss - l * ss, p2 = 2 * l - q;
                    r = (float)HueC(p2, q, h + 1.0 / 3); g = (float)HueC(p2, q, h); b = (float)HueC(p2, q, h - 1.0 / 3);
                }
                return true;
            }
            // Keywords keep alpha 1; transparent keeps black with alpha 0.
            if (IsI(s, st, len, "transparent")) { a = 0f; return true; }
            for (int k = 0; k < Named.Length; k++)
                if (IsI(s, st, len, Named[k]))
                {
                    int rgb = NamedRgb[k];
                    r = ((rgb >> 16) & 255) / 255f; g = ((rgb >> 8) & 255) / 255f; b = (rgb & 255) / 255f;
                    return true;
                }
            return false;                                 // unknown names are not a colour
        }

        /// <summary>
        /// One HSL channel: t is wrapped once into [0,1], then ramps up from p, holds at q and
        /// ramps down. For hsl(0,100%,50%) q is 1 and p is 0, so red (t 1/3) gives 1, green (t 0)
        /// gives 0 and blue (t -1/3 wrapped to 2/3) gives 0.
        /// </summary>
        static double HueC(double p, double q, double t)
        {
            if (t < 0) t += 1; if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        // none, currentColor, url(#id) with an optional fallback colour, or a colour.
        static bool PaintOf(string s, int st, int len, ref St me, out Paint pt)
        {
            // A false return means the value is unusable; Prop then keeps the inherited paint and
            // counts it.
            pt = new Paint();
            Trim(s, ref st, ref len);
            if (len == 0) return false;
            if (IsI(s, st, len, "none")) { pt.Kind = 0; return true; }
            // currentColor copies the colour in effect now, so a later color change does not reach
            // paints already read.
            if (IsI(s, st, len, "currentcolor")) { pt.Kind = 1; pt.R = me.CR; pt.G = me.CG; pt.B = me.CB; pt.A = me.CA; return true; }
            // url( is matched case-insensitively; surrounding quotes and a leading '#' are
            // stripped from the reference.
            if (len > 4 && IsI(s, st, 4, "url("))
            {
                int rp = s.IndexOf(')', st, len);
                if (rp < 0) return false;
                int qs = st + 4, ql = rp - qs;
                Trim(s, ref qs, ref ql);
                // A leading quote removes one character from each end of the reference.
                if (ql > 0 && (s[qs] == '"' || s[qs] == '\'')) { qs++; ql -= 2; }
                if (ql > 0 && s[qs] == '#') { qs++; ql--; }
                // An empty reference leaves Ref null, which Resolve treats as unresolved.
                pt.Kind = 2; pt.Ref = ql > 0 ? s.Substring(qs, ql) : null;
                int fs = rp + 1, fl = st + len - fs;
                Trim(s, ref fs, ref fl);
                Paint fb;
                // The fallback after ')' may be none or a colour, not another url. A fallback of
                // none sets alpha 0, so an unresolved reference then draws nothing without being
                // counted.
                if (fl > 0 && PaintOf(s, fs, fl, ref me, out fb) && fb.Kind != 2)
                {
                    pt.HasFallback = true;
                    if (fb.Kind == 0) pt.A = 0f; else { pt.R = fb.R; pt.G = fb.G; pt.B = fb.B; pt.A = fb.A; }
                }
                return true;
            }
            float r, g, b, a;
            if (!Color(s, st, len, out r, out g, out b, out a)) return false;
            pt.Kind = 1; pt.R = r; pt.G = g; pt.B = b; pt.A = a;
            return true;
        }

        /// <summary>
        /// Post-multiplies the state's matrix by [a c e; b d f]: the new matrix applies the given
        /// transform first and the existing one after, which is how SVG composes nested and listed
        /// transforms.
        /// </summary>
        static void Mul(ref St m, double a, double b, double c, double d, double e, double f)
        {
            double m0 = m.M0 * a + m.M2 * b, m1 = m.M1 * a + m.M3 * b;
            double m2 = m.M0 * c + m.M2 * d, m3 = m.M1 * c + m.M3 * d;
            double m4 = m.M0 * e + m.M2 * f + m.M4, m5 = m.M1 * e + m.M3 * f + m.M5;
            m.M0 = m0; m.M1 = m1; m.M2 = m2; m.M3 = m3; m.M4 = m4; m.M5 = m5;
        }

        // Transform list, post-multiplied in written order. A malformed or unknown function stops the list.
        static void Transform(string s, int st, int len, ref St me)
        {
            // On an error the functions already applied stay in effect; only the rest of the list
            // is dropped.
            int p = st, end = st + len;
            var v = _tv ?? (_tv = new double[6]);
            while (p < end)
            {
                while (p < end && (IsWs(s[p]) || s[p] == ',')) p++;
                if (p >= end) break;
                int fs = p;
                while (p < end && ((s[p] >= 'a' && s[p] <= 'z') || (s[p] >= 'A' && s[p] <= 'Z'))) p++;
                int fl = p - fs;
                while (p < end && IsWs(s[p])) p++;
                // A missing name or '(' is counted once and ends the list.
                if (fl == 0 || p >= end || s[p] != '(') { Skipped++; return; }
                p++;
                int n = 0;
                double d;
                while (n < 6 && Num(s, ref p, end, out d)) v[n++] = d;
                while (p < end && s[p] != ')') p++;
                p++;
                // A function with the wrong argument count, e.g. matrix with five numbers, falls
                // through to the final else and ends the list like an unknown name.
                if (Is(s, fs, fl, "matrix") && n == 6) Mul(ref me, v[0], v[1], v[2], v[3], v[4], v[5]);
                else if (Is(s, fs, fl, "translate") && n >= 1) Mul(ref me, 1, 0, 0, 1, v[0], n > 1 ? v[1] : 0);
                else if (Is(s, fs, fl, "scale") && n >= 1) Mul(ref me, v[0], 0, 0, n > 1 ? v[1] : v[0], 0, 0);
                else if (Is(s, fs, fl, "rotate") && n >= 1)
                {
                    double rr = v[0] * Math.PI / 180, co = Math.Cos(rr), si = Math.Sin(rr);
                    // rotate(a, cx, cy) is translate(cx,cy), rotate(a), translate(-cx,-cy),
                    // post-multiplied in that order so the rotation pivots about (cx, cy).
                    if (n >= 3) { Mul(ref me, 1, 0, 0, 1, v[1], v[2]); Mul(ref me, co, si, -si, co, 0, 0); Mul(ref me, 1, 0, 0, 1, -v[1], -v[2]); }
                    else Mul(ref me, co, si, -si, co, 0, 0);
                }
                else if (Is(s, fs, fl, "skewX") && n >= 1) Mul(ref me, 1, 0, Math.Tan(v[0] * Math.PI / 180), 1, 0, 0);
                else if (Is(s, fs, fl, "skewY") && n >= 1) Mul(ref me, 1, Math.Tan(v[0] * Math.PI / 180), 0, 1, 0, 0);
                else { Skipped++; return; }
            }
        }

        // One presentation property. Unknown names are ignored; unsupported effects are counted.
        static void Prop(string s, int ns, int nl, int vs, int vl, ref St me, ref double opacity, bool allowTransform)
        {
            // The value is trimmed here, so the comparisons below see no surrounding whitespace.
            Trim(s, ref vs, ref vl);
            if (Is(s, ns, nl, "fill"))
            {
                Paint pt;
                // An unparseable fill keeps the inherited one and is counted.
                if (PaintOf(s, vs, vl, ref me, out pt)) me.Fill = pt; else Skipped++;
            }
            else if (Is(s, ns, nl, "stroke"))
            {
                Paint pt;
                if (PaintOf(s, vs, vl, ref me, out pt)) me.Stroke = pt; else Skipped++;
            }
            else if (Is(s, ns, nl, "stroke-width")) { double d; if (Len(s, vs, vl, 1, out d) && d >= 0) me.Width = (float)d; }
            else if (Is(s, ns, nl, "stroke-linecap")) { if (IsI(s, vs, vl, "round")) me.Cap = 1; else if (IsI(s, vs, vl, "square")) me.Cap = 2; else me.Cap = 0; }
            else if (Is(s, ns, nl, "stroke-linejoin")) { if (IsI(s, vs, vl, "round")) me.Join = 1; else if (IsI(s, vs, vl, "bevel")) me.Join = 2; else me.Join = 0; }
            else if (Is(s, ns, nl, "stroke-miterlimit")) { double d; if (Len(s, vs, vl, 1, out d) && d >= 1) me.Miter = (float)d; }
            else if (Is(s, ns, nl, "opacity")) { double d; if (Len(s, vs, vl, 1, out d)) opacity = Math.Max(0.0, Math.Min(1.0, d)); }
            else if (Is(s, ns, nl, "fill-opacity")) { double d; if (Len(s, vs, vl, 1, out d)) me.FillOp = (float)Math.Max(0.0, Math.Min(1.0, d)); }
            else if (Is(s, ns, nl, "stroke-opacity")) { double d; if (Len(s, vs, vl, 1, out d)) me.StrokeOp = (float)Math.Max(0.0, Math.Min(1.0, d)); }
            else if (Is(s, ns, nl, "fill-rule")) { me.EvenOdd = IsI(s, vs, vl, "evenodd"); }
            else if (Is(s, ns, nl, "display")) { if (IsI(s, vs, vl, "none")) me.Hidden = true; }
            else if (Is(s, ns, nl, "visibility")) { me.Hidden = IsI(s, vs, vl, "hidden") || IsI(s, vs, vl, "collapse"); }
            else if (Is(s, ns, nl, "transform")) { if (allowTransform) Transform(s, vs, vl, ref me); }
            else if (Is(s, ns, nl, "clip-path") || Is(s, ns, nl, "mask") || Is(s, ns, nl, "filter") || Is(s, ns, nl, "stroke-dasharray"))
            {
                // Each non-none clip-path, mask, filter or dash array is counted, and the element
                // is drawn as if it were absent.
                if (!IsI(s, vs, vl, "none")) Skipped++;
            }
        }

        /// <summary>
        /// Splits a style attribute on ';' and ':' and passes each declaration to Prop; a trailing
        /// !important is removed and a declaration without ':' is ignored.
        /// </summary>
        static void StyleDecls(string s, int vs, int vl, ref St me, ref double opacity)
        {
            int p = vs, end = vs + vl;
            while (p < end)
            {
                int semi = s.IndexOf(';', p, end - p); if (semi < 0) semi = end;
                int colon = s.IndexOf(':', p, semi - p);
                if (colon > 0)
                {
                    int ns = p, nl = colon - p;
                    Trim(s, ref ns, ref nl);
                    int vs2 = colon + 1, vl2 = semi - vs2;
                    Trim(s, ref vs2, ref vl2);
                    // A value shorter than the ten characters of '!important' cannot contain it,
                    // so it is not searched.
                    int bang = vl2 >= 10 ? s.IndexOf("!important", vs2, vl2, StringComparison.OrdinalIgnoreCase) : -1;
                    if (bang >= 0) vl2 = bang - vs2;
                    if (nl > 0) Prop(s, ns, nl, vs2, vl2, ref me, ref opacity, false);   // style never sets transform
                }
                p = semi + 1;
            }
        }

        /// <summary>
        /// Applies one element's presentation attributes and then its style declarations, so a
        /// style declaration overrides an attribute of the same name.
        /// </summary>
        static void Style(string s, Attrs at, ref St me, Parsed p)
        {
            double opacity = 1;
            // color resolves FIRST: it seeds currentColor for every other property on this element.
            int styleIdx = -1;
            // Whichever of a color attribute and a color declaration inside style comes later in
            // the tag sets currentColor.
            for (int k = 0; k < at.N; k++)
            {
                int ns = at.A[k * 4], nl = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                if (Is(s, ns, nl, "color"))
                {
                    float r, g, b, a;
                    if (Color(s, vs, vl, out r, out g, out b, out a)) { me.CR = r; me.CG = g; me.CB = b; me.CA = a; }
                }
                else if (Is(s, ns, nl, "style")) { styleIdx = k; ColorFromStyle(s, vs, vl, ref me); }
            }
            // Every attribute other than style and color goes through Prop; names Prop does not
            // know are ignored there.
            for (int k = 0; k < at.N; k++)
            {
                int ns = at.A[k * 4], nl = at.A[k * 4 + 1];
                if (Is(s, ns, nl, "style") || Is(s, ns, nl, "color")) continue;
                Prop(s, ns, nl, at.A[k * 4 + 2], at.A[k * 4 + 3], ref me, ref opacity, true);
            }
            // If a tag repeats style, only the last one's declarations are applied here.
            if (styleIdx >= 0)
                StyleDecls(s, at.A[styleIdx * 4 + 2], at.A[styleIdx * 4 + 3], ref me, ref opacity);
            // Op accumulates down the tree: a group at opacity 0.5 holding a child at 0.5 gives
            // the child Op 0.25.
            me.Op *= (float)opacity;
        }

        // The color declaration of a style attribute, read alone before the other properties.
        static void ColorFromStyle(string s, int vs, int vl, ref St me)
        {
            // Color trims its input, so spaces around the value are fine; the last color
            // declaration wins.
            int p = vs, end = vs + vl;
            while (p < end)
            {
                int semi = s.IndexOf(';', p, end - p); if (semi < 0) semi = end;
                int colon = s.IndexOf(':', p, semi - p);
                if (colon > 0)
                {
                    int ns = p, nl = colon - p;
                    Trim(s, ref ns, ref nl);
                    if (Is(s, ns, nl, "color"))
                    {
                        float r, g, b, a;
                        if (Color(s, colon + 1, semi - colon - 1, out r, out g, out b, out a)) { me.CR = r; me.CG = g; me.CB = b; me.CA = a; }
                    }
                }
                p = semi + 1;
            }
        }

        /// <summary>
        /// Sets up the root element: seeds currentColor from a stroke colour, applies the root
        /// style, resets the transform, and records viewBox, preserveAspectRatio, width and height
        /// on p.
        /// </summary>
        static void RootAttrs(Parsed p, string s, Attrs at, ref St me)
        {
            // A stroke colour on the root seeds currentColor.
            float kr = 0, kg = 0, kb = 0, ka = 1;
            bool hasStroke = false;
            // The style attribute's stroke declaration is searched first, then a stroke attribute;
            // the first parseable colour ends both loops, so a url or none stroke seeds nothing.
            for (int pass = 0; pass < 2 && !hasStroke; pass++)
                for (int k = 0; k < at.N && !hasStroke; k++)
                {
                    int ns = at.A[k * 4], nl = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                    if (pass == 0 && Is(s, ns, nl, "style"))
                    {
                        int e = vs + vl, q = vs;
                        while (q < e && !hasStroke)
                        {
                            int semi = s.IndexOf(';', q, e - q); if (semi < 0) semi = e;
                            int colon = s.IndexOf(':', q, semi - q);
                            if (colon > 0)
                            {
                                int ns2 = q, nl2 = colon - q;
                                Trim(s, ref ns2, ref nl2);
                                if (Is(s, ns2, nl2, "stroke"))
                                    hasStroke = Color(s, colon + 1, semi - colon - 1, out kr, out kg, out kb, out ka);
                            }
                            q = semi + 1;
                        }
                    }
                    else if (pass == 1 && Is(s, ns, nl, "stroke"))
                        hasStroke = Color(s, vs, vl, out kr, out kg, out kb, out ka);
                }
            if (hasStroke) { me.CR = kr; me.CG = kg; me.CB = kb; me.CA = ka; }
            Style(s, at, ref me, p);                      // fill/color/style(other)/opacity/transform
            // Any transform on the root is discarded: item matrices start from identity under the
            // root, and Run does all viewport placement.
            me.M0 = 1; me.M1 = 0; me.M2 = 0; me.M3 = 1; me.M4 = 0; me.M5 = 0;
            // width/height/viewBox/preserveAspectRatio are structural, not inheritable style properties.
            for (int k = 0; k < at.N; k++)
            {
                int ns = at.A[k * 4], nl = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                double d;
                if (Is(s, ns, nl, "viewBox"))
                {
                    int q = vs, end = vs + vl;
                    double a, b, w, h;
                    // viewBox needs four numbers with positive width and height; otherwise it is
                    // ignored and Run falls back to width and height.
                    if (Num(s, ref q, end, out a) && Num(s, ref q, end, out b) && Num(s, ref q, end, out w) && Num(s, ref q, end, out h) && w > 0 && h > 0)
                    { p.VbX = a; p.VbY = b; p.VbW = w; p.VbH = h; p.HasVb = true; }
                }
                else if (Is(s, ns, nl, "preserveAspectRatio"))
                {
                    Trim(s, ref vs, ref vl);
                    // none turns off uniform scaling; otherwise the value is read by fixed
                    // positions, so 'xMinYMax slice' gives AlignX 0 and AlignY 2, and 'slice'
                    // anywhere selects the larger scale.
                    if (vl >= 4 && string.CompareOrdinal(s, vs, "none", 0, 4) == 0) p.NoAspect = true;
                    else if (vl >= 8)
                    {
                        p.AlignX = s[vs + 1] == 'M' && s[vs + 2] == 'i' && s[vs + 3] == 'n' ? 0 : (s[vs + 1] == 'M' && s[vs + 2] == 'a' ? 2 : 1);
                        p.AlignY = s[vs + 5] == 'M' && s[vs + 6] == 'i' && s[vs + 7] == 'n' ? 0 : (s[vs + 5] == 'M' && s[vs + 6] == 'a' ? 2 : 1);
                        p.Slice = s.IndexOf("slice", vs, vl, StringComparison.Ordinal) >= 0;
                    }
                }
                else if (Is(s, ns, nl, "width")) { if (Len(s, vs, vl, 0, out d) && d > 0) p.DocW = d; }
                else if (Is(s, ns, nl, "height")) { if (Len(s, vs, vl, 0, out d) && d > 0) p.DocH = d; }
            }
        }

        /// <summary>
        /// Reads a gradient's geometry; gradientUnits is read in a separate first pass because it
        /// decides both the defaults and how percentages resolve in the second.
        /// </summary>
        static void GradAttrs(string s, Attrs at, Grad g, Parsed p)
        {
            for (int k = 0; k < at.N; k++)
            {
                int ns = at.A[k * 4], nl = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                Trim(s, ref vs, ref vl);
                if (Is(s, ns, nl, "gradientUnits")) g.User = Is(s, vs, vl, "userSpaceOnUse");
            }
            // userSpaceOnUse defaults and percentages resolve against the viewport.
            double fw = p.HasVb ? p.VbW : (p.DocW > 0 ? p.DocW : 100);
            double fh = p.HasVb ? p.VbH : (p.DocH > 0 ? p.DocH : 100);
            // sqrt((w²+h²)/2) is the percentage base for r; a 100x100 viewport gives 100, so
            // r='50%' is 50.
            double fr = Math.Sqrt((fw * fw + fh * fh) / 2);   // normalized diagonal
            // In user space the defaults become a vector across the full width and a circle
            // centred in the viewport with radius half the diagonal base.
            if (g.User) { g.X2 = fw; g.Cx = fw / 2; g.Cy = fh / 2; g.R = fr / 2; }
            // NaN marks a focal coordinate that was not given.
            double fx = double.NaN, fy = double.NaN;
            for (int k = 0; k < at.N; k++)
            {
                int ns = at.A[k * 4], nl = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                if (Is(s, ns, nl, "id")) { Trim(s, ref vs, ref vl); g.Id = s.Substring(vs, vl); continue; }
                double d;
                if (Is(s, ns, nl, "x1")) { if (GLen(s, vs, vl, g.User, fw, out d)) g.X1 = d; }
                else if (Is(s, ns, nl, "y1")) { if (GLen(s, vs, vl, g.User, fh, out d)) g.Y1 = d; }
                else if (Is(s, ns, nl, "x2")) { if (GLen(s, vs, vl, g.User, fw, out d)) g.X2 = d; }
                else if (Is(s, ns, nl, "y2")) { if (GLen(s, vs, vl, g.User, fh, out d)) g.Y2 = d; }
                else if (Is(s, ns, nl, "cx")) { if (GLen(s, vs, vl, g.User, fw, out d)) g.Cx = d; }
                else if (Is(s, ns, nl, "cy")) { if (GLen(s, vs, vl, g.User, fh, out d)) g.Cy = d; }
                else if (Is(s, ns, nl, "r")) { if (GLen(s, vs, vl, g.User, fr, out d)) g.R = d; }
                else if (Is(s, ns, nl, "fx")) { if (GLen(s, vs, vl, g.User, fw, out d)) fx = d; }
                else if (Is(s, ns, nl, "fy")) { if (GLen(s, vs, vl, g.User, fh, out d)) fy = d; }
                else if (Is(s, ns, nl, "gradientTransform") || Is(s, ns, nl, "href") || Is(s, ns, nl, "xlink:href")) Skipped++;
                else if (Is(s, ns, nl, "spreadMethod")) { Trim(s, ref vs, ref vl); if (!Is(s, vs, vl, "pad")) Skipped++; }
            }
            // A focal point away from the centre is not supported: counted once.
            if (!double.IsNaN(fx) && fx != g.Cx || !double.IsNaN(fy) && fy != g.Cy) Skipped++;
        }

        /// <summary>
        /// Reads one stop: plain attributes in pass 0, then style declarations in pass 1, so style
        /// wins. A stop is always added, defaulting to offset 0 and opaque black.
        /// </summary>
        static void StopAttrs(string s, Attrs at, Grad g, ref St me)
        {
            double off = 0, opa = 1;
            float r = 0, gg = 0, b = 0, a = 1;
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < at.N; k++)
                {
                    int ns = at.A[k * 4], nl = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                    bool isStyle = Is(s, ns, nl, "style");
                    if (pass == 0 && isStyle) continue;
                    if (pass == 1 && !isStyle) continue;
                    // offset accepts a number or a percentage, e.g. '25%' gives 0.25; AddStop does
                    // the clamping.
                    if (pass == 0 && Is(s, ns, nl, "offset"))
                    {
                        double d;
                        if (GLen(s, vs, vl, false, 1, out d)) off = d;
                        continue;
                    }
                    int q = vs, end = vs + vl;
                    // In pass 0 the body runs once for the attribute itself; in pass 1 it walks
                    // the style text one declaration at a time.
                    while (q <= end)
                    {
                        int name = q, nlen, val, vlen;
                        if (pass == 0) { name = ns; nlen = nl; val = vs; vlen = vl; q = end + 1; }
                        else
                        {
                            int semi = s.IndexOf(';', q, end - q); if (semi < 0) semi = end;
                            int colon = s.IndexOf(':', q, semi - q);
                            if (colon < 0) { q = semi + 1; continue; }
                            name = q; nlen = colon - q; Trim(s, ref name, ref nlen);
                            val = colon + 1; vlen = semi - val;
                            q = semi + 1;
                        }
                        Trim(s, ref val, ref vlen);
                        if (Is(s, name, nlen, "stop-color"))
                        {
                            // currentColor here is the colour in effect on the stop element.
                            if (IsI(s, val, vlen, "currentcolor")) { r = me.CR; gg = me.CG; b = me.CB; a = me.CA; }
                            else if (!Color(s, val, vlen, out r, out gg, out b, out a)) Skipped++;
                        }
                        else if (Is(s, name, nlen, "stop-opacity"))
                        {
                            double d;
                            // stop-opacity multiplies the stop colour's own alpha, e.g. an rgba
                            // alpha of 0.5 with stop-opacity 0.5 stores 0.25.
                            if (Len(s, val, vlen, 1, out d)) opa = Math.Max(0.0, Math.Min(1.0, d));
                        }
                        if (pass == 0) break;
                    }
                }
            g.AddStop((float)off, r, gg, b, (float)(a * opa));
        }

        // ================== Geometry (built once, at parse) ==================

        // One shape element as a command stream; rects, circles, ellipses and polygons are closed.
        static Item Shape(string s, int ns, int nl, Attrs at, ref St me, Parsed p, List<float> o)
        {
            // The buffer is shared across elements, so it is cleared first; the returned Item gets
            // its own copy.
            o.Clear();
            // Viewport size for percentage lengths: the viewBox, else the root width and height,
            // else 100.
            double fw = p.HasVb ? p.VbW : (p.DocW > 0 ? p.DocW : 100);
            double fh = p.HasVb ? p.VbH : (p.DocH > 0 ? p.DocH : 100);
            // Percentage base for a circle's r, computed the same way as for gradients.
            double fdiag = Math.Sqrt((fw * fw + fh * fh) / 2);
            char c0 = s[ns];
            // path is the only four-letter shape name starting with 'p'; polyline and polygon
            // share the points branch below.
            if (c0 == 'p' && nl == 4)
            {
                for (int k = 0; k < at.N; k++)
                    if (Is(s, at.A[k * 4], at.A[k * 4 + 1], "d")) { PathData(s, at.A[k * 4 + 2], at.A[k * 4 + 3], o); break; }
            }
            else if (c0 == 'p')
            {
                for (int k = 0; k < at.N; k++)
                    if (Is(s, at.A[k * 4], at.A[k * 4 + 1], "points"))
                    {
                        int q = at.A[k * 4 + 2], end = q + at.A[k * 4 + 3];
                        int cnt = 0;
                        double px, py;
                        // Pairs are read until Num fails; the first pair becomes a moveto and the
                        // rest linetos.
                        while (Num(s, ref q, end, out px))
                        {
                            if (!Num(s, ref q, end, out py)) { Skipped++; break; }   // odd coordinate count
                            o.Add(cnt == 0 ? 0f : 1f); o.Add((float)px); o.Add((float)py);
                            cnt++;
                        }
                        // A single point draws nothing.
                        if (cnt < 2) { o.Clear(); break; }
                        if (nl == 7) { o.Add(4f); }                   // polygon closes; polyline does not
                        break;
                    }
            }
            else
            {
                // rx and ry start at -1 to mean 'not given', which the rect and ellipse rules
                // below rely on.
                double x = 0, y = 0, w = 0, h = 0, rx = -1, ry = -1, cx = 0, cy = 0, radius = 0, x1 = 0, y1 = 0, x2 = 0, y2 = 0;
                for (int k = 0; k < at.N; k++)
                {
                    int ns2 = at.A[k * 4], nl2 = at.A[k * 4 + 1], vs = at.A[k * 4 + 2], vl = at.A[k * 4 + 3];
                    double d;
                    if (Is(s, ns2, nl2, "x")) { if (Len(s, vs, vl, fw, out d)) x = d; }
                    else if (Is(s, ns2, nl2, "y")) { if (Len(s, vs, vl, fh, out d)) y = d; }
                    else if (Is(s, ns2, nl2, "width")) { if (Len(s, vs, vl, fw, out d)) w = d; }
                    else if (Is(s, ns2, nl2, "height")) { if (Len(s, vs, vl, fh, out d)) h = d; }
                    else if (Is(s, ns2, nl2, "rx")) { if (Len(s, vs, vl, fw, out d)) rx = d; }
                    else if (Is(s, ns2, nl2, "ry")) { if (Len(s, vs, vl, fh, out d)) ry = d; }
                    else if (Is(s, ns2, nl2, "cx")) { if (Len(s, vs, vl, fw, out d)) cx = d; }
                    else if (Is(s, ns2, nl2, "cy")) { if (Len(s, vs, vl, fh, out d)) cy = d; }
                    else if (Is(s, ns2, nl2, "r")) { if (Len(s, vs, vl, fdiag, out d)) radius = d; }
                    else if (Is(s, ns2, nl2, "x1")) { if (Len(s, vs, vl, fw, out d)) x1 = d; }
                    else if (Is(s, ns2, nl2, "y1")) { if (Len(s, vs, vl, fh, out d)) y1 = d; }
                    else if (Is(s, ns2, nl2, "x2")) { if (Len(s, vs, vl, fw, out d)) x2 = d; }
                    else if (Is(s, ns2, nl2, "y2")) { if (Len(s, vs, vl, fh, out d)) y2 = d; }
                }
                if (Is(s, ns, nl, "rect"))
                {
                    if (!(w > 0) || !(h > 0)) return null;
                    // A missing rx or ry copies the other, so rx='0' with no ry gives square
                    // corners; both are then limited to half the size.
                    if (rx < 0 && ry < 0) { rx = ry = 0; } else if (rx < 0) rx = ry; else if (ry < 0) ry = rx;
                    rx = Math.Min(rx, w / 2); ry = Math.Min(ry, h / 2);
                    if (rx > 0 && ry > 0)                                  // rounded corners as quarter ellipses
                    {
                        // The outline starts just past the top-left corner and runs along the top
                        // edge, down the right side, along the bottom and up the left, with a
                        // cubic quarter-ellipse at each corner.
                        double kx = rx * KAPPA, ky = ry * KAPPA;
                        PV(o, 0, x + rx, y); PV(o, 1, x + w - rx, y);
                        CubicV(o, x + w - rx + kx, y, x + w, y + ry - ky, x + w, y + ry);
                        PV(o, 1, x + w, y + h - ry);
                        CubicV(o, x + w, y + h - ry + ky, x + w - rx + kx, y + h, x + w - rx, y + h);
                        PV(o, 1, x + rx, y + h);
                        CubicV(o, x + rx - kx, y + h, x, y + h - ry + ky, x, y + h - ry);
                        PV(o, 1, x, y + ry);
                        CubicV(o, x, y + ry - ky, x + rx - kx, y, x + rx, y);
                    }
                    else
                    {
                        PV(o, 0, x, y); PV(o, 1, x + w, y); PV(o, 1, x + w, y + h); PV(o, 1, x, y + h);
                    }
                    o.Add(4f);
                }
                else if (Is(s, ns, nl, "circle"))
                {
                    // A circle needs a positive radius; otherwise no item.
                    if (!(radius > 0)) return null;
                    Ellipse(o, cx, cy, radius, radius);
                }
                else if (Is(s, ns, nl, "ellipse"))
                {
                    if (rx < 0 && ry >= 0) rx = ry;   // a lone radius applies to both
                    if (ry < 0 && rx >= 0) ry = rx;
                    if (!(rx > 0) || !(ry > 0)) return null;
                    Ellipse(o, cx, cy, rx, ry);
                }
                else
                {
                    // line becomes an open two-point path from (x1,y1) to (x2,y2); its fill is
                    // cleared below.
                    PV(o, 0, x1, y1); PV(o, 1, x2, y2);
                }
            }
            // No geometry, e.g. a path whose first command failed, gives no item.
            if (o.Count == 0) return null;
            // Opacity is folded in here, e.g. FillA is fill-opacity times the accumulated opacity;
            // the paint's own alpha stays in the Paint.
            var it = new Item
            {
                Cmd = o.ToArray(), Fill = me.Fill, Stroke = me.Stroke,
                FillA = me.FillOp * me.Op, StrokeA = me.StrokeOp * me.Op,
                Width = me.Width, Miter = me.Miter, Cap = me.Cap, Join = me.Join, EvenOdd = me.EvenOdd,
                M0 = me.M0, M1 = me.M1, M2 = me.M2, M3 = me.M3, M4 = me.M4, M5 = me.M5,
            };
            // Only line starts with 'l'; a polyline keeps its fill, which FillSweep closes back to
            // its first point.
            if (s[ns] == 'l') it.Fill.Kind = 0;               // a line has no interior
            return it;
        }

        /// <summary>
        /// Appends one opcode with one point; op 0 is moveto and 1 is lineto.
        /// </summary>
        static void PV(List<float> o, float op, double x, double y) { o.Add(op); o.Add((float)x); o.Add((float)y); }
        /// <summary>
        /// Appends a cubic: opcode 3, two control points, then the end point.
        /// </summary>
        static void CubicV(List<float> o, double a, double b, double c, double d, double e, double f)
        {
            o.Add(3f); o.Add((float)a); o.Add((float)b); o.Add((float)c); o.Add((float)d); o.Add((float)e); o.Add((float)f);
        }
        // Four cubic quarter arcs.
        static void Ellipse(List<float> o, double cx, double cy, double rx, double ry)
        {
            double kx = rx * KAPPA, ky = ry * KAPPA;
            // Starts at the rightmost point, goes through +y first and ends with a close, so the
            // outline is one closed subpath.
            PV(o, 0, cx + rx, cy);
            CubicV(o, cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry);
            CubicV(o, cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy);
            CubicV(o, cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry);
            CubicV(o, cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy);
            o.Add(4f);
        }

        /// <summary>
        /// Converts path data to absolute commands: H and V become lines, T and S get reflected
        /// control points, A becomes cubics. The first malformed command ends the path, keeping
        /// what was emitted before it.
        /// </summary>
        static void PathData(string s, int st, int len, List<float> o)
        {
            int p = st, end = st + len;
            // cx,cy is the current point, sx,sy the start of the current subpath, and c1x,c1y the
            // last control point used for smooth-curve reflection.
            double cx = 0, cy = 0, sx = 0, sy = 0, c1x = 0, c1y = 0;
            char cmd = '\0', lastCmd = '\0';
            bool needClose = false, first = true;
            for (;;)
            {
                while (p < end && (IsWs(s[p]) || s[p] == ',')) p++;
                if (p >= end) break;
                char c = s[p];
                // A letter sets the command; a number repeats the previous command, with M
                // repeating as L.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) { cmd = c; p++; }
                else if (cmd == 0) { Skipped++; return; }                           // data before any command
                else if (cmd == 'Z' || cmd == 'z') { Skipped++; return; }           // Z takes no data
                if (first && cmd != 'M' && cmd != 'm') { Skipped++; return; }       // a path must start with a moveto
                first = false;
                bool rel = cmd >= 'a';
                char u = rel ? (char)(cmd - 32) : cmd;
                if (u != 'M' && u != 'Z' && needClose) { PV(o, 0, sx, sy); needClose = false; }   // drawing after Z restarts at the subpath start
                double x, y, x1, y1, x2, y2;
                switch (u)
                {
                    case 'M':
                        if (!Num(s, ref p, end, out x) || !Num(s, ref p, end, out y)) { Skipped++; return; }
                        if (rel) { x += cx; y += cy; }
                        PV(o, 0, x, y); cx = sx = x; cy = sy = y; needClose = false;
                        cmd = rel ? 'l' : 'L';                      // coord pairs after M are lineto
                        break;
                    case 'L':
                        if (!Num(s, ref p, end, out x) || !Num(s, ref p, end, out y)) { Skipped++; return; }
                        if (rel) { x += cx; y += cy; }
                        PV(o, 1, x, y); cx = x; cy = y; break;
                    case 'H':
                        if (!Num(s, ref p, end, out x)) { Skipped++; return; }
                        if (rel) x += cx;
                        PV(o, 1, x, cy); cx = x; break;
                    case 'V':
                        if (!Num(s, ref p, end, out y)) { Skipped++; return; }
                        if (rel) y += cy;
                        PV(o, 1, cx, y); cy = y; break;
                    case 'Q':
                        if (!Num(s, ref p, end, out x1) || !Num(s, ref p, end, out y1) || !Num(s, ref p, end, out x2) || !Num(s, ref p, end, out y2)) { Skipped++; return; }
                        if (rel) { x1 += cx; y1 += cy; x2 += cx; y2 += cy; }
                        o.Add(2f); o.Add((float)x1); o.Add((float)y1); o.Add((float)x2); o.Add((float)y2);
                        c1x = x1; c1y = y1; cx = x2; cy = y2; break;
                    case 'T':
                        if (!Num(s, ref p, end, out x2) || !Num(s, ref p, end, out y2)) { Skipped++; return; }
                        if (rel) { x2 += cx; y2 += cy; }
                        // T reflects the previous control point about the current point only right
                        // after Q or T; otherwise the control point is the current point, which
                        // gives a straight segment.
                        if (lastCmd == 'Q' || lastCmd == 'T') { x1 = 2 * cx - c1x; y1 = 2 * cy - c1y; }
                        else { x1 = cx; y1 = cy; }
                        o.Add(2f); o.Add((float)x1); o.Add((float)y1); o.Add((float)x2); o.Add((float)y2);
                        c1x = x1; c1y = y1; cx = x2; cy = y2; break;
                    case 'C':
                        if (!Num(s, ref p, end, out x1) || !Num(s, ref p, end, out y1) || !Num(s, ref p, end, out x2) || !Num(s, ref p, end, out y2) || !Num(s, ref p, end, out x) || !Num(s, ref p, end, out y)) { Skipped++; return; }
                        if (rel) { x1 += cx; y1 += cy; x2 += cx; y2 += cy; x += cx; y += cy; }
                        CubicV(o, x1, y1, x2, y2, x, y); c1x = x2; c1y = y2; cx = x; cy = y; break;
                    case 'S':
                        if (!Num(s, ref p, end, out x2) || !Num(s, ref p, end, out y2) || !Num(s, ref p, end, out x) || !Num(s, ref p, end, out y)) { Skipped++; return; }
                        if (rel) { x2 += cx; y2 += cy; x += cx; y += cy; }
                        // S reflects the previous second control point only right after C or S;
                        // e.g. a C ending at (10,0) with second control (8,2) gives a first
                        // control of (12,-2).
                        if (lastCmd == 'C' || lastCmd == 'S') { x1 = 2 * cx - c1x; y1 = 2 * cy - c1y; }
                        else { x1 = cx; y1 = cy; }
                        CubicV(o, x1, y1, x2, y2, x, y); c1x = x2; c1y = y2; cx = x; cy = y; break;
                    case 'A':
                        double rx, ry, phi, ax, ay;
                        bool la, sw;
                        // The flags are read with Flag, so both '1 0' and the packed form '10'
                        // parse.
                        if (!Num(s, ref p, end, out rx) || !Num(s, ref p, end, out ry) || !Num(s, ref p, end, out phi) || !Flag(s, ref p, end, out la) || !Flag(s, ref p, end, out sw) || !Num(s, ref p, end, out ax) || !Num(s, ref p, end, out ay)) { Skipped++; return; }
                        if (rel) { ax += cx; ay += cy; }
                        Arc(o, cx, cy, rx, ry, phi, la, sw, ax, ay);
                        // The end point becomes current even when Arc draws nothing for a
                        // zero-length arc.
                        cx = ax; cy = ay; break;
                    case 'Z':
                        // Z moves the current point back to the subpath start and arms needClose,
                        // so any further drawing first emits a moveto there.
                        o.Add(4f); cx = sx; cy = sy; needClose = true; break;
                    default:
                        Skipped++; return;                          // unknown command
                }
                // lastCmd holds the upper-case letter, so relative and absolute curves reflect
                // alike.
                lastCmd = u;
            }
        }

        // Arc flags are single characters and may run together with no separator ("0110010").
        static bool Flag(string s, ref int i, int end, out bool v)
        {
            // Accepts exactly one '0' or '1' after optional separators and consumes only that
            // character.
            v = false;
            while (i < end && (IsWs(s[i]) || s[i] == ',')) i++;
            if (i >= end || (s[i] != '0' && s[i] != '1')) return false;
            v = s[i] == '1'; i++;
            return true;
        }

        // Elliptical arc as cubic segments of at most a quarter turn each.
        static void Arc(List<float> o, double x1, double y1, double rx, double ry, double rotDeg, bool large, bool sweep, double x2, double y2)
        {
            // Coincident end points draw nothing.
            if (x1 == x2 && y1 == y2) return;
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            // A zero radius draws a straight line to the end point.
            if (rx == 0 || ry == 0) { PV(o, 1, x2, y2); return; }
            double phi = rotDeg * Math.PI / 180;
            double co = Math.Cos(phi), si = Math.Sin(phi);
            // Endpoint-to-centre conversion: half the chord is rotated into the ellipse's own
            // frame.
            double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
            double x1p = co * dx + si * dy, y1p = -si * dx + co * dy;
            double l = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // Radii too small to span the chord are scaled up evenly by sqrt(l); e.g. rx=ry=1
            // across a horizontal chord of 4 gives l=4 and radii 2.
            if (l > 1) { double s2 = Math.Sqrt(l); rx *= s2; ry *= s2; }
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // The clamp keeps the square root real when num/den is slightly negative, as when the
            // radii were just scaled to fit.
            double coef = den > 0 ? Math.Sqrt(Math.Max(0, num / den)) : 0;
            // Whether the centre lies on one side of the chord or the other depends on whether the
            // large-arc and sweep flags agree.
            if (large == sweep) coef = -coef;
            double cxp = coef * rx * y1p / ry, cyp = -coef * ry * x1p / rx;
            double mx = co * cxp - si * cyp + (x1 + x2) / 2, my = si * cxp + co * cyp + (y1 + y2) / 2;
            double tx0 = (x1p - cxp) / rx, ty0 = (y1p - cyp) / ry;
            double tx1 = (-x1p - cxp) / rx, ty1 = (-y1p - cyp) / ry;
            // a0 is the start angle in the unit-circle frame, delta the signed angle swept to the
            // end point.
            double a0 = Math.Atan2(ty0, tx0);
            double delta = Math.Atan2(tx0 * ty1 - ty0 * tx1, tx0 * tx1 + ty0 * ty1);
            // delta is forced negative without sweep and positive with it, so a large arc goes the
            // long way round.
            if (!sweep && delta > 0) delta -= 2 * Math.PI;
            else if (sweep && delta < 0) delta += 2 * Math.PI;
            // One cubic per quarter turn or less, e.g. delta 3π/2 gives 3 segments; the small
            // epsilon keeps an exact quarter turn from counting as two.
            int segs = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9));
            double step = delta / segs;
            // kk = 4/3·tan(θ/4) is the standard handle length for a cubic matching a unit circular
            // arc of angle θ; the points are then scaled by the radii, rotated and moved to the
            // centre.
            double kk = 4.0 / 3 * Math.Tan(step / 4);
            double ang = a0;
            for (int k = 0; k < segs; k++)
            {
                double ca = Math.Cos(ang), sa = Math.Sin(ang), cb = Math.Cos(ang + step), sb = Math.Sin(ang + step);
                double ea1 = ca - kk * sa, ea2 = sa + kk * ca, eb1 = cb + kk * sb, eb2 = sb - kk * cb;
                CubicV(o, mx + rx * ea1 * co - ry * ea2 * si, my + rx * ea1 * si + ry * ea2 * co,
                       mx + rx * eb1 * co - ry * eb2 * si, my + rx * eb1 * si + ry * eb2 * co,
                       k == segs - 1 ? x2 : mx + rx * cb * co - ry * sb * si, k == segs - 1 ? y2 : my + rx * cb * si + ry * sb * co);
                ang += step;
            }
        }

        // Splits a polygon by the half-plane a*x + b*y + c >= 0: the inside goes to inP, the rest to outP
        // (when given). Crossing points get t = tv when setT, else an interpolated t.
        static void Split(Poly src, double a, double b, double c, Poly inP, Poly outP, bool setT, double tv)
        {
            // Both outputs are reset first; an empty source gives empty outputs.
            inP.N = 0;
            if (outP != null) outP.N = 0;
            int n = src.N;
            if (n == 0) return;
            double d0 = a * src.X[0] + b * src.Y[0] + c;
            for (int k = 0; k < n; k++)
            {
                int j = k + 1 == n ? 0 : k + 1;
                double d1 = a * src.X[j] + b * src.Y[j] + c;
                // Vertices exactly on the line count as inside.
                bool in0 = d0 >= 0, in1 = d1 >= 0;
                if (in0) inP.Add(src.X[k], src.Y[k], src.T[k]);
                else if (outP != null) outP.Add(src.X[k], src.Y[k], src.T[k]);
                if (in0 != in1)
                {
                    // d0 and d1 are on opposite sides here, so t lies in [0,1]; e.g. d0 = 2, d1 =
                    // -1 gives t = 2/3.
                    double t = d0 / (d0 - d1);
                    double x = src.X[k] + (src.X[j] - src.X[k]) * t;
                    double y = src.Y[k] + (src.Y[j] - src.Y[k]) * t;
                    double tt = setT ? tv : src.T[k] + (src.T[j] - src.T[k]) * t;
                    inP.Add(x, y, tt);
                    // The crossing point goes to both pieces so they share the cut edge exactly.
                    if (outP != null) outP.Add(x, y, tt);
                }
                d0 = d1;
            }
        }

        // ================== Rasterizer (CPU, triangles into the caller's sink) ==================

        sealed class Ctx
        {
            // Point pool for the current item. Past the cap the item is counted as skipped.
            const int MAX_POINTS = 262144;
            /// <summary>
            /// Flattened points of every subpath of the current item, stored one subpath after
            /// another.
            /// </summary>
            double[] _px = new double[512], _py = new double[512];
            /// <summary>
            /// Per subpath: start index into _px/_py, point count, a closed flag set by Z, and a
            /// drawn flag set by any drawing command.
            /// </summary>
            int[] _ss = new int[32], _sn = new int[32];
            bool[] _sc = new bool[32], _sd = new bool[32];
            int _np, _ns;
            /// <summary>
            /// Bounding box of the flattened points in user units, used for bounding-box gradients.
            /// </summary>
            double _bx0, _by0, _bx1, _by1;
            /// <summary>
            /// Set when an item reached MAX_POINTS; Run counts it.
            /// </summary>
            bool _overflow;

            // Scanline scratch, reused across items.
            double[] _ex0 = new double[128], _ey0 = new double[128], _ex1 = new double[128], _ey1 = new double[128], _eky = new double[128];
            /// <summary>
            /// Edges are stored top to bottom: _edir is +1 if the original edge ran downward and -1
            /// if upward, _eky is a copy of the top y used as a sort key, and _eord holds edge ids
            /// in that order.
            /// </summary>
            int[] _edir = new int[128], _eord = new int[128];
            /// <summary>
            /// Band boundaries: every distinct edge end y, sorted.
            /// </summary>
            double[] _ys = new double[256];
            /// <summary>
            /// Ids of the edges crossing the current band, with their x at the band's top and
            /// bottom in _xa and _xb.
            /// </summary>
            int[] _act = new int[64];
            double[] _xa = new double[64], _xb = new double[64], _mid = new double[64];
            // Open spans: a span that continues unchanged on the next band is extended, not re-emitted.
            int[] _opL = new int[16], _opR = new int[16];
            /// <summary>
            /// Open spans: left and right edge ids with the top and bottom y covered so far.
            /// </summary>
            double[] _opY0 = new double[16], _opY1 = new double[16];
            int _ne, _nact, _nop, _on;

            // stroke joins/caps, per segment
            double[] _dx = new double[128], _dy = new double[128], _len = new double[128];
            /// <summary>
            /// _inS is the side (+1/-1) of a usable inner join point, or 0; _turn is the turn
            /// direction; _mode is 0 for a wedge join, 1 for a miter within its limit, 2 for no
            /// join.
            /// </summary>
            int[] _inS = new int[128], _turn = new int[128], _mode = new int[128];
            double[] _inX = new double[128], _inY = new double[128], _moX = new double[128], _moY = new double[128];
            /// <summary>
            /// _pa holds fill spans and _pb stroke pieces; _pc to _pf are the working polygons for
            /// gradient cutting.
            /// </summary>
            readonly Poly _pa = new Poly(), _pb = new Poly(), _pc = new Poly(), _pd = new Poly(), _pe = new Poly(), _pf = new Poly();

            // Clip scratch: per-vertex device position + straight float colour.
            double[] _ox = new double[64], _oy = new double[64];
            /// <summary>
            /// Colours are straight, not premultiplied, and clamped to 0..1 by SetOut.
            /// </summary>
            float[] _or = new float[64], _og = new float[64], _ob = new float[64], _oa = new float[64];
            /// <summary>
            /// Second vertex set: ClipSide writes here and then swaps these arrays with the _o
            /// arrays.
            /// </summary>
            double[] _cx = new double[64], _cy = new double[64];
            float[] _cr = new float[64], _cg = new float[64], _cb = new float[64], _ca = new float[64];

            // Edge visits per fill; over budget the fill is dropped and counted instead of stalling.
            const long SWEEP_BUDGET = 3000000L;

            /// <summary>
            /// The caller's sink, held only for the length of Run.
            /// </summary>
            ITriSink _sink;
            int _tris;
            /// <summary>
            /// _cl* is the destination clip rectangle; _m* is the item-to-device transform used by
            /// SetOut.
            /// </summary>
            double _clx0, _cly0, _clx1, _cly1, _m0, _m1, _m2, _m3, _m4, _m5;

            int _pk;                                          // 1 solid, 2 linear, 3 radial
            float _sr, _sg, _sb, _sa;                         // 0..1
            Grad _g;
            double _ga, _gb, _gc, _qax, _qcx, _qby, _qcy;     // per-item affine set by SetPaint

            /// <summary>
            /// Direction tables for radial painting: SECTORS + 1 edge directions so sector s lies
            /// between edges s and s+1, plus one mid direction per sector.
            /// </summary>
            static readonly double[] SecCos, SecSin, MidCos, MidSin;
            /// <summary>
            /// cos(π/SECTORS): in each sector a stop circle of radius r is replaced by the chord
            /// joining its points on the two sector edges, and that chord lies r·ChordK from the
            /// centre along the mid direction.
            /// </summary>
            static readonly double ChordK;
            /// <summary>
            /// Fills the sector tables once, before any Ctx is used.
            /// </summary>
            static Ctx()
            {
                SecCos = new double[SECTORS + 1]; SecSin = new double[SECTORS + 1]; MidCos = new double[SECTORS]; MidSin = new double[SECTORS];
                ChordK = Math.Cos(Math.PI / SECTORS);
                for (int k = 0; k <= SECTORS; k++) { double a = 2 * Math.PI * k / SECTORS; SecCos[k] = Math.Cos(a); SecSin[k] = Math.Sin(a); }
                for (int k = 0; k < SECTORS; k++) { double a = 2 * Math.PI * (k + 0.5) / SECTORS; MidCos[k] = Math.Cos(a); MidSin[k] = Math.Sin(a); }
            }

            /// <summary>
            /// Computes the viewport-to-destination mapping, then flattens, fills and strokes each
            /// item in document order, so later items reach the sink after earlier ones.
            /// </summary>
            public int Run(Parsed p, ITriSink sink, float dx, float dy, float dw, float dh, float ppu)
            {
                _sink = sink; _tris = 0;
                // The clip rectangle is kept in double so clipping compares against the exact
                // bounds.
                _clx0 = dx; _cly0 = dy; _clx1 = dx + (double)dw; _cly1 = dy + (double)dh;
                double minx = 0, miny = 0, vw, vh;
                if (p.HasVb) { minx = p.VbX; miny = p.VbY; vw = p.VbW; vh = p.VbH; }
                else { vw = p.DocW > 0 ? p.DocW : dw; vh = p.DocH > 0 ? p.DocH : dh; }
                // E.g. viewBox 0 0 100 50 into a 200x200 target gives sdX 2 and sdY 4; meet then
                // uses 2 on both axes and slice uses 4.
                double sdX = dw / vw, sdY = dh / vh;
                if (!p.NoAspect)
                {
                    double s = p.Slice ? Math.Max(sdX, sdY) : Math.Min(sdX, sdY);
                    sdY = s; sdX = s;                     // uniform scale, meet or slice
                }
                double offx = dx - minx * sdX, offy = dy - miny * sdY;
                if (!p.NoAspect)
                {
                    // Space left over after uniform scaling is shared out by alignment; in the
                    // meet example fy = 200 - 50·2 = 100, so centred alignment puts 50 above the
                    // art.
                    double fx = dw - vw * sdX, fy = dh - vh * sdY;
                    offx += p.AlignX == 0 ? 0 : (p.AlignX == 1 ? fx / 2 : fx);
                    offy += p.AlignY == 0 ? 0 : (p.AlignY == 1 ? fy / 2 : fy);
                }
                for (int it = 0; it < p.Items.Count; it++)
                {
                    var item = p.Items[it];
                    // Device matrix = viewport scale and offset applied after the item's own
                    // matrix.
                    _m0 = sdX * item.M0; _m1 = sdY * item.M1; _m2 = sdX * item.M2; _m3 = sdY * item.M3;
                    _m4 = sdX * item.M4 + offx; _m5 = sdY * item.M5 + offy;
                    // Tolerance follows the most stretched axis.
                    double axX = Math.Sqrt(_m0 * _m0 + _m1 * _m1), axY = Math.Sqrt(_m2 * _m2 + _m3 * _m3);
                    // E.g. a pxScale of 4 gives a tolerance of 0.05 user units at the default
                    // TolerancePx.
                    double pxScale = Math.Max(axX, axY) * ppu;
                    // A zero, NaN or infinite scale skips the item without counting it.
                    if (!(pxScale > 0) || double.IsInfinity(pxScale)) continue;
                    double tol = TolerancePx / pxScale;
                    Flatten(item.Cmd, tol);
                    // An item that hit MAX_POINTS is counted, but its truncated outline is still
                    // drawn.
                    if (_overflow) Skipped++;
                    if (_np == 0) continue;
                    // Fill is emitted before stroke, so the stroke follows it in the sink's order.
                    if (item.Fill.Kind != 0 && item.FillA > 0 && SetPaint(p, ref item.Fill, item.FillA))
                        FillSweep(item.EvenOdd);
                    if (item.Stroke.Kind != 0 && item.StrokeA > 0 && item.Width > 0 && SetPaint(p, ref item.Stroke, item.StrokeA))
                        Stroke(item.Width * 0.5, item.Cap, item.Join, item.Miter, tol);
                }
                _sink = null;                                  // a caller's sink must never be pinned
                return _tris;
            }

            /// <summary>
            /// Loads _pk and the colour or gradient mapping for one paint; returns false when
            /// nothing would be visible or a bounding-box gradient has no area to map to.
            /// </summary>
            bool SetPaint(Parsed p, ref Paint pt, float alpha)
            {
                if (pt.Kind == 1) { _pk = 1; _sr = pt.R; _sg = pt.G; _sb = pt.B; _sa = pt.A * alpha; return _sa > 0; }
                if (pt.Kind != 2 || pt.Grad < 0 || pt.Grad >= p.Grads.Count) return false;
                var g = p.Grads[pt.Grad]; _g = g; _sa = alpha;
                double ox = 0, oy = 0, bw = 1, bh = 1;
                // Bounding-box units map the item's flattened bounds to 0..1, so a bounding box
                // with no width or no height, such as a horizontal line, draws nothing with such a
                // gradient.
                if (!g.User)
                {
                    ox = _bx0; oy = _by0; bw = _bx1 - _bx0; bh = _by1 - _by0;
                    if (!(bw > 0) || !(bh > 0)) return false;
                }
                if (!g.Radial)
                {
                    // t = projection onto the gradient vector, in bounding-box units unless user space.
                    double dx = g.X2 - g.X1, dy = g.Y2 - g.Y1, d = dx * dx + dy * dy;
                    if (!(d > 0)) { SolidStop(g.N - 1); return _sa > 0; }   // zero-length vector: last stop
                    // Yields t = _ga·x + _gb·y + _gc: the box-relative point minus (X1,Y1),
                    // projected onto the vector and divided by its squared length, so t is 0 at
                    // (X1,Y1) and 1 at (X2,Y2).
                    _ga = dx / (bw * d); _gb = dy / (bh * d);
                    _gc = (-ox / bw - g.X1) * dx / d + (-oy / bh - g.Y1) * dy / d;
                    _pk = 2;
                }
                else
                {
                    if (!(g.R > 0)) { SolidStop(g.N - 1); return _sa > 0; }
                    // Maps x,y into the circle's unit frame, ux = ((x - ox)/bw - Cx)/R, so the
                    // radius sqrt(ux² + uy²) is 0 at the centre and 1 on the circle.
                    _qax = 1.0 / (bw * g.R); _qcx = -(ox / bw + g.Cx) / g.R;
                    _qby = 1.0 / (bh * g.R); _qcy = -(oy / bh + g.Cy) / g.R;
                    _pk = 3;
                }
                return true;
            }
            /// <summary>
            /// Turns a degenerate gradient into a solid fill with stop k's colour, multiplying its
            /// alpha into _sa; Resolve only keeps gradients with stops, so index N-1 is valid.
            /// </summary>
            void SolidStop(int k) { _pk = 1; _sr = _g.Col[k * 4]; _sg = _g.Col[k * 4 + 1]; _sb = _g.Col[k * 4 + 2]; _sa *= _g.Col[k * 4 + 3]; }

            /// <summary>
            /// Opens a subpath that starts at the next point index, growing all four per-subpath
            /// arrays together.
            /// </summary>
            void NewSub()
            {
                if (_ns == _ss.Length) { Array.Resize(ref _ss, _ns * 2); Array.Resize(ref _sn, _ns * 2); Array.Resize(ref _sc, _ns * 2); Array.Resize(ref _sd, _ns * 2); }
                _ss[_ns] = _np; _sn[_ns] = 0; _sc[_ns] = false; _sd[_ns] = false; _ns++;
            }
            /// <summary>
            /// Appends to the newest subpath, skipping an exact repeat of the previous point; at
            /// MAX_POINTS it sets _overflow and drops the point.
            /// </summary>
            void Pt(double x, double y)
            {
                int s = _ns - 1;
                if (_sn[s] > 0 && _px[_np - 1] == x && _py[_np - 1] == y) return;
                if (_np >= MAX_POINTS) { _overflow = true; return; }
                if (_np == _px.Length) { Array.Resize(ref _px, _np * 2); Array.Resize(ref _py, _np * 2); }
                _px[_np] = x; _py[_np] = y; _np++; _sn[s]++;
                if (x < _bx0) _bx0 = x; if (x > _bx1) _bx1 = x;
                if (y < _by0) _by0 = y; if (y > _by1) _by1 = y;
            }

            // Curves are subdivided uniformly, the segment count taken from the control polygon's flatness.
            void Flatten(float[] c, double tol)
            {
                // All per-item state is reset, including the bounding box, which starts inverted
                // so the first point sets it.
                _np = 0; _ns = 0; _overflow = false;
                _bx0 = _by0 = double.MaxValue; _bx1 = _by1 = double.MinValue;
                double x = 0, y = 0;
                int n = 0, len = c.Length;
                while (n < len)
                {
                    int op = (int)c[n];
                    // A moveto opens a new subpath; a command cut short at the end of the array
                    // stops the walk.
                    if (op == 0) { if (n + 2 >= len) break; x = c[n + 1]; y = c[n + 2]; n += 3; NewSub(); Pt(x, y); }
                    else if (op == 4) { n += 1; if (_ns > 0) { _sc[_ns - 1] = true; _sd[_ns - 1] = true; x = _px[_ss[_ns - 1]]; y = _py[_ss[_ns - 1]]; } }
                    else
                    {
                        int need = op == 1 ? 2 : op == 2 ? 4 : op == 3 ? 6 : 0;
                        if (need == 0 || n + need >= len) break;
                        // Drawing before any moveto starts a subpath at the pen position, which is
                        // the origin at first.
                        if (_ns == 0) { NewSub(); Pt(x, y); }
                        _sd[_ns - 1] = true;                  // a subpath with drawing commands is drawn
                        if (op == 1) { x = c[n + 1]; y = c[n + 2]; Pt(x, y); }
                        else if (op == 2)
                        {
                            double cx1 = c[n + 1], cy1 = c[n + 2], x2 = c[n + 3], y2 = c[n + 4];
                            double fdx = x - 2 * cx1 + x2, fdy = y - 2 * cy1 + y2;
                            // |P0 - 2P1 + P2| measures how far the quadratic bends; e.g. 16 at tol
                            // 0.25 gives Segs(16) = 4 segments.
                            int segs = Segs(Math.Sqrt(fdx * fdx + fdy * fdy) / (4 * tol));
                            for (int k = 1; k < segs; k++)
                            {
                                double t = k / (double)segs, mt = 1 - t;
                                Pt(mt * mt * x + 2 * mt * t * cx1 + t * t * x2, mt * mt * y + 2 * mt * t * cy1 + t * t * y2);
                            }
                            Pt(x2, y2); x = x2; y = y2;
                        }
                        else
                        {
                            double c1x = c[n + 1], c1y = c[n + 2], c2x = c[n + 3], c2y = c[n + 4], x2 = c[n + 5], y2 = c[n + 6];
                            double f1x = x - 2 * c1x + c2x, f1y = y - 2 * c1y + c2y;
                            double f2x = c1x - 2 * c2x + x2, f2y = c1y - 2 * c2y + y2;
                            // The cubic uses 0.75 times the larger second difference; e.g. a
                            // maximum of 3 at tol 0.25 gives Segs(9) = 3 segments.
                            int segs = Segs(0.75 * Math.Max(Math.Sqrt(f1x * f1x + f1y * f1y), Math.Sqrt(f2x * f2x + f2y * f2y)) / tol);
                            for (int k = 1; k < segs; k++)
                            {
                                double t = k / (double)segs, mt = 1 - t;
                                double b0 = mt * mt * mt, b1 = 3 * mt * mt * t, b2 = 3 * mt * t * t, b3 = t * t * t;
                                Pt(b0 * x + b1 * c1x + b2 * c2x + b3 * x2, b0 * y + b1 * c1y + b2 * c2y + b3 * y2);
                            }
                            Pt(x2, y2); x = x2; y = y2;
                        }
                        // Skips the opcode and its coordinates.
                        n += need + 1;
                    }
                }
            }

            /// <summary>
            /// Turns a flatness ratio into a segment count; the square root makes the count grow
            /// slowly, e.g. 9 gives 3 and 100 gives 10.
            /// </summary>
            static int Segs(double v)
            {
                if (!(v > 0)) return 1;                       // NaN/0 -> 1
                double s = Math.Ceiling(Math.Sqrt(v));
                return s < 1 ? 1 : (s > 256 ? 256 : (int)s);  // at most 256 segments per curve
            }

            // ----- edge table + per-band active edge list -----

            void AddEdge(double x0, double y0, double x1, double y1)
            {
                // Every edge array is resized together so ids stay valid across all of them.
                if (_ne == _ex0.Length) { Array.Resize(ref _ex0, _ne * 2); Array.Resize(ref _ey0, _ne * 2); Array.Resize(ref _ex1, _ne * 2); Array.Resize(ref _ey1, _ne * 2); Array.Resize(ref _eky, _ne * 2); Array.Resize(ref _edir, _ne * 2); Array.Resize(ref _eord, _ne * 2); }
                if (y0 < y1) { _ex0[_ne] = x0; _ey0[_ne] = y0; _ex1[_ne] = x1; _ey1[_ne] = y1; _edir[_ne] = 1; }
                else { _ex0[_ne] = x1; _ey0[_ne] = y1; _ex1[_ne] = x0; _ey1[_ne] = y0; _edir[_ne] = -1; }   // stored top to bottom
                // _eky and _eord start paired, ready for the sort in FillSweep.
                _eky[_ne] = _ey0[_ne]; _eord[_ne] = _ne; _ne++;
            }
            // x of edge e at y, clamped to the edge's own y-range.
            double X(int e, double y)
            {
                if (y <= _ey0[e]) return _ex0[e];
                if (y >= _ey1[e]) return _ex1[e];
                // Linear interpolation along the edge; horizontal edges never reach here because
                // FillSweep does not add them.
                return _ex0[e] + (y - _ey0[e]) * (_ex1[e] - _ex0[e]) / (_ey1[e] - _ey0[e]);
            }

            // Exact polygon fill as trapezoids. The y-axis is cut at every vertex; within a band the active
            // edges are sorted by x, and a band is cut again where two edges cross. Edges are paired by the
            // fill rule into spans; a span bounded by the same two edges on the next band is extended.
            void FillSweep(bool evenOdd)
            {
                _ne = 0;
                for (int s = 0; s < _ns; s++)
                {
                    int start = _ss[s], cnt = _sn[s];
                    if (cnt < 3) continue;                    // fewer than 3 points: no interior
                    for (int k = 0; k < cnt; k++)
                    {
                        int i = start + k, j = k + 1 == cnt ? start : i + 1;
                        // The wrap from the last point to the first closes every subpath
                        // implicitly; horizontal edges add nothing to a trapezoid sweep and are
                        // left out.
                        if (_py[i] != _py[j]) AddEdge(_px[i], _py[i], _px[j], _py[j]);
                    }
                }
                // Fewer than two edges cannot bound an area.
                if (_ne < 2) return;
                if (_ys.Length < _ne * 2) Array.Resize(ref _ys, _ne * 2);
                int ny = 0;
                // Band boundaries are every edge's top and bottom y, sorted and then deduplicated
                // in place below.
                for (int e = 0; e < _ne; e++) { _ys[ny++] = _ey0[e]; _ys[ny++] = _ey1[e]; }
                Array.Sort(_ys, 0, ny);
                int u = 1;
                for (int k = 1; k < ny; k++) if (_ys[k] != _ys[u - 1]) _ys[u++] = _ys[k];
                ny = u;
                // Sorting the top ys with the ids lets edges join the active list in y order
                // through the ai cursor.
                Array.Sort(_eky, _eord, 0, _ne);
                // tiny is 1e-9 of the total height, at least 1e-15, and rejects crossings that
                // fall on a band edge.
                double tiny = Math.Max(_ys[ny - 1] - _ys[0], 1e-6) * 1e-9;
                _nact = 0; _nop = 0; int ai = 0;
                long visits = 0;
                for (int k = 0; k + 1 < ny; k++)
                {
                    double yy0 = _ys[k], yy1 = _ys[k + 1];
                    int wk = 0;                               // retire edges wholly above this band
                    for (int e = 0; e < _nact; e++) if (_ey1[_act[e]] > yy0) _act[wk++] = _act[e];
                    _nact = wk;
                    // Edges whose top is at or above this band join; an edge whose bottom is at or
                    // above the band top is never active.
                    while (ai < _ne && _ey0[_eord[ai]] <= yy0)
                    {
                        int id = _eord[ai++];
                        if (_ey1[id] > yy0) { if (_nact == _act.Length) { Array.Resize(ref _act, _nact * 2); Array.Resize(ref _xa, _nact * 2); Array.Resize(ref _xb, _nact * 2); } _act[_nact++] = id; }
                    }
                    if (_nact < 2) { FlushOpen(); continue; }   // nothing crosses: close every open span here
                    double ylo = yy0;
                    while (ylo < yy1)                         // a band with crossing edges splits here
                    {
                        double yhi = yy1;
                        for (int it = 0; ; it++)
                        {
                            // Each pass costs the active count plus one toward SWEEP_BUDGET; past
                            // it the fill stops, keeping triangles already emitted and discarding
                            // open spans.
                            if ((visits += _nact + 1) > SWEEP_BUDGET) { Skipped++; _nop = 0; return; }
                            for (int e = 0; e < _nact; e++) { _xa[e] = X(_act[e], ylo); _xb[e] = X(_act[e], yhi); }
                            SortActive(ylo, yhi);
                            // After 64 narrowing passes the band is used as it stands.
                            if (it >= 64) break;
                            double cut = yhi;
                            for (int e = 0; e + 1 < _nact; e++)
                            {
                                // Adjacent edges in x order cross in this band if either end shows
                                // the left one to the right; the crossing y is where their x
                                // difference reaches zero by linear interpolation.
                                double da = _xa[e] - _xa[e + 1], db = _xb[e] - _xb[e + 1];
                                if (da > 0 || db > 0) { double tc = ylo + (yhi - ylo) * (da / (da - db)); if (tc > ylo + tiny && tc < yhi - tiny && tc < cut) cut = tc; }
                            }
                            if (!(cut < yhi)) break;
                            yhi = cut;                        // cut at the first crossing
                        }
                        // Between ylo and yhi no two active edges cross, so each span between
                        // paired edges is a trapezoid.
                        Spans(ylo, yhi, evenOdd);
                        ylo = yhi;
                    }
                }
                FlushOpen();                                  // every span still open ends below the last band
            }

            // Orders the active set by mid-band x: insertion sort for a few edges, Array.Sort for many.
            void SortActive(double ya, double yb)
            {
                if (_nact > 24)
                {
                    // _mid is resized here because _act grows elsewhere without it.
                    if (_mid.Length < _act.Length) _mid = new double[_act.Length];
                    for (int e = 0; e < _nact; e++) _mid[e] = _xa[e] + _xb[e];
                    Array.Sort(_mid, _act, 0, _nact);
                    // The sort moved ids but not their x values, so those are recomputed.
                    for (int e = 0; e < _nact; e++) { _xa[e] = X(_act[e], ya); _xb[e] = X(_act[e], yb); }
                    return;
                }
                for (int k = 1; k < _nact; k++)
                {
                    int id = _act[k]; double ma = _xa[k], mb = _xb[k]; int h = k - 1;
                    // The key is xa + xb, twice the mid-band x, so halving is never needed.
                    while (h >= 0 && _xa[h] + _xb[h] > ma + mb) { _act[h + 1] = _act[h]; _xa[h + 1] = _xa[h]; _xb[h + 1] = _xb[h]; h--; }
                    _act[h + 1] = id; _xa[h + 1] = ma; _xb[h + 1] = mb;
                }
            }

            /// <summary>
            /// Walks the active edges left to right, summing directions; a span opens where the
            /// count turns inside and closes where it turns outside. Two nested loops running the
            /// same way give counts 1, 2, 1, 0: one span under nonzero, two (a ring) under
            /// even-odd.
            /// </summary>
            void Spans(double ya, double yb, bool evenOdd)
            {
                int cnt = 0, runL = -1, kept = 0;
                for (int e = 0; e < _nact; e++)
                {
                    int id = _act[e], wind = cnt;
                    cnt += _edir[id];                         // edges are stored top to bottom, so this is the crossing sign
                    bool a = evenOdd ? (wind & 1) != 0 : wind != 0, b = evenOdd ? (cnt & 1) != 0 : cnt != 0;
                    if (!a && b) runL = e;
                    else if (a && !b && runL >= 0)
                    {
                        int L = _act[runL], R = id;
                        // A span with the same two edges that ended at ya is extended down to yb.
                        int tail = -1;
                        if (_nop - kept <= 64)                  // bound on the tail search
                        {
                            for (int t = kept; t < _nop; t++)
                                if (_opL[t] == L && _opR[t] == R && _opY1[t] == ya) { tail = t; break; }
                        }
                        // Continued spans are swapped into [0, kept) so those that did not
                        // continue sit after them and can be emitted.
                        if (tail >= 0) { SwapOpen(tail, kept); _opY1[kept] = yb; kept++; }
                        else
                        {
                            // The four open-span arrays grow together.
                            if (_nop == _opL.Length) { int nn = _nop * 2; Array.Resize(ref _opL, nn); Array.Resize(ref _opR, nn); Array.Resize(ref _opY0, nn); Array.Resize(ref _opY1, nn); }
                            _opL[_nop] = L; _opR[_nop] = R; _opY0[_nop] = ya; _opY1[_nop] = yb;
                            SwapOpen(_nop, kept);             // kept spans stay in [0, kept)
                            _nop++; kept++;
                        }
                        runL = -1;
                    }
                }
                for (int t = kept; t < _nop; t++) EmitSpan(t);   // spans that did not continue end here
                _nop = kept;
            }
            /// <summary>
            /// Exchanges two open-span entries across all four arrays.
            /// </summary>
            void SwapOpen(int i, int j)
            {
                if (i == j) return;
                int tl = _opL[i]; _opL[i] = _opL[j]; _opL[j] = tl;
                int tr = _opR[i]; _opR[i] = _opR[j]; _opR[j] = tr;
                double t0 = _opY0[i]; _opY0[i] = _opY0[j]; _opY0[j] = t0;
                double t1 = _opY1[i]; _opY1[i] = _opY1[j]; _opY1[j] = t1;
            }
            /// <summary>
            /// Emits every open span; used when a band has no pair of edges and after the last
            /// band.
            /// </summary>
            void FlushOpen()
            {
                for (int t = 0; t < _nop; t++) EmitSpan(t);
                _nop = 0;
            }

            // One open span as a trapezoid (a triangle where one side has zero width).
            void EmitSpan(int t)
            {
                int L = _opL[t], R = _opR[t];
                double ya = _opY0[t], yb = _opY1[t];
                // The span's four corners, taken from its two edges at its top and bottom y.
                double xa0 = X(L, ya), xb0 = X(R, ya), xa1 = X(L, yb), xb1 = X(R, yb);
                if (xb0 - xa0 + (xb1 - xa1) <= 0) return;     // never emit a fully-degenerate quad
                var q = _pa; q.N = 0;
                // Corners run left-top, right-top, right-bottom, left-bottom; a corner where both
                // sides meet is added once, so a pointed span becomes a triangle.
                q.Add(xa0, ya, 0); if (xb0 != xa0) q.Add(xb0, ya, 0); q.Add(xb1, yb, 0); if (xa1 != xb1) q.Add(xa1, yb, 0);
                if (q.N >= 3) Paint(q);
            }

            // ----- stroke -----

            // Each segment becomes a quad; joins move the inner corners to the shared inner point and add
            // a miter point, a bevel wedge or a round fan on the outer side; open subpaths get caps.
            void Stroke(double h, int cap, int join, double miterLimit, double tol)
            {
                // Angle step for round joins and caps that keeps each chord within tol of a circle
                // of radius h: 2·acos(1 - tol/h), e.g. h 10 and tol 0.1 give about 0.28 rad.
                double step = h > tol ? 2 * Math.Acos(Math.Max(-1.0, 1 - tol / h)) : Math.PI / 2;
                if (!(step > 0.02)) step = 0.02;               // bounds the fan size for very wide strokes
                for (int s = 0; s < _ns; s++)
                {
                    int st = _ss[s], cnt = _sn[s];
                    bool closed = _sc[s];
                    // A closing point equal to the start is dropped so the closing segment is not
                    // zero-length.
                    if (closed && cnt > 1 && _px[st + cnt - 1] == _px[st] && _py[st + cnt - 1] == _py[st]) cnt--;
                    if (cnt < 2)
                    {
                        // A zero-length drawn subpath still shows its square or round cap.
                        if (cnt == 1 && _sd[s]) Dot(_px[st], _py[st], h, cap, step);
                        continue;
                    }
                    int ng = closed ? cnt : cnt - 1;           // segment count
                    // The per-segment and per-vertex arrays need cnt entries and grow with room to
                    // spare.
                    if (_dx.Length < cnt + 1)
                    {
                        int rn = (cnt + 1) * 2;
                        Array.Resize(ref _dx, rn); Array.Resize(ref _dy, rn); Array.Resize(ref _len, rn);
                        Array.Resize(ref _inS, rn); Array.Resize(ref _turn, rn); Array.Resize(ref _mode, rn);
                        Array.Resize(ref _inX, rn); Array.Resize(ref _inY, rn); Array.Resize(ref _moX, rn); Array.Resize(ref _moY, rn);
                    }
                    for (int k = 0; k < ng; k++)            // unit segment directions
                    {
                        int ia = st + k, ib = st + (k + 1) % cnt;
                        double vx = _px[ib] - _px[ia], vy = _py[ib] - _py[ia];
                        double dln = Math.Sqrt(vx * vx + vy * vy);
                        // Pt drops a point equal to the one before it, so neighbouring points
                        // differ.
                        _len[k] = dln; _dx[k] = vx / dln; _dy[k] = vy / dln;
                    }
                    // Defaults: no inner point, no turn and no join, which is what the end
                    // vertices of an open subpath keep.
                    for (int v = 0; v < cnt; v++) { _inS[v] = 0; _turn[v] = 0; _mode[v] = 2; }
                    // Closed: every vertex is a join. Open: the end vertices are not.
                    int vStart = closed ? 0 : 1, vEnd = closed ? cnt : cnt - 1;
                    for (int v = vStart; v < vEnd; v++)
                        JoinGeom(st, v, (v - 1 + ng) % ng, v, h, join, miterLimit);
                    for (int pass = 0; pass < 2; pass++)      // inner points of a short segment that cross merge
                        for (int k = 0; k < ng; k++)
                        {
                            int va = k, vb = (k + 1) % cnt;
                            // Only a segment whose two ends moved inward on the same side is
                            // checked; if their projections along it have crossed, both move to
                            // their midpoint so the quad does not fold over.
                            if (_inS[va] == 0 || _inS[va] != _inS[vb]) continue;
                            double before = (_inX[va] - _px[st + k]) * _dx[k] + (_inY[va] - _py[st + k]) * _dy[k];
                            double after = (_inX[vb] - _px[st + k]) * _dx[k] + (_inY[vb] - _py[st + k]) * _dy[k];
                            if (before > after)
                            {
                                double ax = 0.5 * (_inX[va] + _inX[vb]), ay = 0.5 * (_inY[va] + _inY[vb]);
                                _inX[va] = _inX[vb] = ax; _inY[va] = _inY[vb] = ay;
                            }
                        }
                    for (int k = 0; k < ng; k++)              // segment quads
                    {
                        int va = k, vb = (k + 1) % cnt;
                        // The normal is the direction rotated by +90°, so the quad's two sides are
                        // the segment offset by ±h.
                        double nx = -_dy[k], ny = _dx[k];
                        double ax = _px[st + va], ay = _py[st + va], bx = _px[st + vb], by = _py[st + vb];
                        double ml = ax + nx * h, mr = ay + ny * h;
                        double nl = ax - nx * h, nr = ay - ny * h;
                        double ol = bx + nx * h, os = by + ny * h;
                        double or2 = bx - nx * h, ort = by - ny * h;
                        // corner() swaps in the inner point and, for miters, the miter point at
                        // each end.
                        corner(va, ref ml, ref mr, ref nl, ref nr);
                        corner(vb, ref ol, ref os, ref or2, ref ort);
                        // Corners in order: start+n, end+n, end-n, start-n, which forms the quad's
                        // outline.
                        _pb.Set4(ml, mr, ol, os, or2, ort, nl, nr);
                        Paint(_pb);
                    }
                    for (int v = vStart; v < vEnd; v++)       // outer wedge at bevel and round joins
                    {
                        // Only vertices in mode 0 (bevel, round, or a miter past its limit) get
                        // the outer wedge; a miter within its limit already reaches its point
                        // through corner().
                        if (_mode[v] != 0) continue;
                        int ga = (v - 1 + ng) % ng, gb = v;
                        double cxv = _px[st + v], cyv = _py[st + v];
                        // The outer side is opposite the turn.
                        double side = _turn[v] > 0 ? -1 : 1;
                        double e1x = cxv + side * -_dy[ga] * h, e1y = cyv + side * _dx[ga] * h;
                        double e2x = cxv + side * -_dy[gb] * h, e2y = cyv + side * _dx[gb] * h;
                        // The wedge apex is the inner point when one exists, else the vertex, so
                        // it fills the gap between the two quads' outer corners.
                        double ecx = _inS[v] != 0 ? _inX[v] : cxv, ecy = _inS[v] != 0 ? _inY[v] : cyv;
                        _pb.Set3(ecx, ecy, e1x, e1y, e2x, e2y);
                        Paint(_pb);
                        // A round join also fills the arc beyond the bevel chord.
                        if (join == 1) ArcFan(cxv, cyv, h, e1x, e1y, e2x, e2y, step);
                    }
                    if (!closed)                              // line caps on open subpaths
                    {
                        int ga0 = ng - 1;
                        // The start cap points backwards along the first segment and the end cap
                        // forwards along the last.
                        Cap(_px[st], _py[st], -_dx[0], -_dy[0], h, cap, step);
                        Cap(_px[st + cnt - 1], _py[st + cnt - 1], _dx[ga0], _dy[ga0], h, cap, step);
                    }
                }
            }

            /// <summary>
            /// Classifies the join at vertex v between incoming segment ga and outgoing segment gb
            /// and computes its inner and miter points.
            /// </summary>
            void JoinGeom(int st, int v, int ga, int gb, double h, int join, double miterLimit)
            {
                double ax = _dx[ga], ay = _dy[ga], bx = _dx[gb], by = _dy[gb];
                // The sign of the cross product gives the turn direction, and the dot product
                // tells a straight continuation from a U-turn.
                double cross = ax * by - ay * bx;
                double dotp = ax * bx + ay * by;
                if (Math.Abs(cross) < 1e-9 && dotp > 0) { _mode[v] = 2; return; }   // straight through: no join
                _turn[v] = cross > 0 ? 1 : -1; _mode[v] = 0;
                // e1 and e2 are the left normals of the two segments; their normalised sum bisects
                // the angle between them, and denom is the cosine of half that angle.
                double e1x = -ay, e1y = ax, e2x = -by, e2y = bx;
                double daX = e1x + e2x, daY = e1y + e2y;
                double dam = Math.Sqrt(daX * daX + daY * daY);
                if (dam < 1e-9) return;                       // U-turn
                daX /= dam; daY /= dam;
                double denom = daX * e1x + daY * e1y;
                if (denom < 1e-9) return;
                // adv = h / cos(θ/2) is the distance from the vertex to where the two offset edges
                // meet, e.g. h·√2 for a 90° turn.
                double adv = h / denom;
                // inDist = h·tan(θ/2) is how far along each segment that meeting point projects.
                double inDist = Math.Sqrt(Math.Max(0, adv * adv - h * h));
                double cxv = _px[st + v], cyv = _py[st + v];
                // The inner point is used only when it lies within both adjacent segments.
                if (inDist <= _len[ga] && inDist <= _len[gb])
                {
                    // _inS records the side so corner() knows which quad corner to replace; the
                    // inner point and the miter point lie on opposite sides of the vertex along
                    // the bisector, each at distance adv.
                    _inS[v] = _turn[v];
                    _inX[v] = cxv + _turn[v] * daX * adv;
                    _inY[v] = cyv + _turn[v] * daY * adv;
                }
                // 1/denom is the miter length over the stroke width, e.g. √2 ≈ 1.41 for a 90°
                // turn, within the default limit of 4.
                if (join == 0 && 1.0 / denom <= miterLimit)  // miter within the limit
                {
                    _mode[v] = 1;
                    _moX[v] = cxv - _turn[v] * daX * adv;
                    _moY[v] = cyv - _turn[v] * daY * adv;
                }
            }

            /// <summary>
            /// Adjusts a quad's two corners at vertex v: the inner side moves to the shared inner
            /// point and, for a miter, the outer side moves to the miter point.
            /// </summary>
            void corner(int v, ref double lx, ref double ly, ref double rx, ref double ry)
            {
                if (_inS[v] > 0) { lx = _inX[v]; ly = _inY[v]; }
                else if (_inS[v] < 0) { rx = _inX[v]; ry = _inY[v]; }
                if (_mode[v] == 1)                            // miter: the outer corner moves to the miter point
                {
                    if (_turn[v] > 0) { rx = _moX[v]; ry = _moY[v]; } else { lx = _moX[v]; ly = _moY[v]; }
                }
            }

            void ArcFan(double cx, double cy, double h, double ax, double ay, double bx, double by, double step)
            {
                // Round join: fan from the first wedge corner along the shorter arc to the second.
                double ra = Math.Atan2(ay - cy, ax - cx), rb = Math.Atan2(by - cy, bx - cx);
                // The angle difference is wrapped into [-π, π] so the fan takes the shorter way
                // round.
                double da = rb - ra;
                while (da > Math.PI) da -= 2 * Math.PI;
                while (da < -Math.PI) da += 2 * Math.PI;
                int segs = (int)Math.Ceiling(Math.Abs(da) / step);
                // Below two steps the bevel wedge alone is close enough to the arc.
                if (segs < 2) return;
                // The fan is anchored at the first wedge corner, not the centre, so its triangles
                // fill only the region between the bevel chord and the arc.
                double px = cx + Math.Cos(ra + da / segs) * h, py = cy + Math.Sin(ra + da / segs) * h;
                for (int k = 2; k <= segs; k++)
                {
                    double qx = k == segs ? bx : cx + Math.Cos(ra + da * k / segs) * h;
                    double qy = k == segs ? by : cy + Math.Sin(ra + da * k / segs) * h;
                    _pb.Set3(ax, ay, px, py, qx, qy);
                    Paint(_pb);
                    px = qx; py = qy;
                }
            }

            /// <summary>
            /// Draws the cap at an end point; (ox, oy) is the unit direction pointing out of the
            /// stroke, and a butt cap (0) adds nothing.
            /// </summary>
            void Cap(double px, double py, double ox, double oy, double h, int cap, double step)
            {
                if (cap == 0) return;
                double nx = -oy, ny = ox;
                if (cap == 2)
                {
                    // square: the stroke extended by half its width
                    _pb.Set4(px + nx * h, py + ny * h, px + nx * h + ox * h, py + ny * h + oy * h,
                             px - nx * h + ox * h, py - ny * h + oy * h, px - nx * h, py - ny * h);
                    Paint(_pb);
                    return;
                }
                // round: a half-disc fan
                int seg = Math.Max(2, (int)Math.Ceiling(Math.PI / step));
                double fa = Math.Atan2(ny, nx);
                double fx = px + nx * h, fy = py + ny * h;
                for (int k = 1; k <= seg; k++)
                {
                    double ang = fa - Math.PI * k / seg;
                    double qx = k == seg ? px - nx * h : px + Math.Cos(ang) * h;
                    double qy = k == seg ? py - ny * h : py + Math.Sin(ang) * h;
                    _pb.Set3(px, py, fx, fy, qx, qy);
                    Paint(_pb);
                    fx = qx; fy = qy;
                }
            }

            /// <summary>
            /// Draws a single-point subpath: a square of side 2h for square caps, a full disc for
            /// round ones.
            /// </summary>
            void Dot(double px, double py, double h, int cap, double step)
            {
                if (cap == 2)                                  // square dot
                {
                    _pb.Set4(px - h, py - h, px + h, py - h, px + h, py + h, px - h, py + h);
                    Paint(_pb);
                    return;
                }
                if (cap != 1) return;                          // a butt dot has zero extent
                // The disc uses at least six triangles even when the step is large.
                int nn = Math.Max(6, (int)Math.Ceiling(2 * Math.PI / step));
                double fx = px + h, fy = py;
                for (int k = 1; k <= nn; k++)
                {
                    double qx = k == nn ? px + h : px + Math.Cos(2 * Math.PI * k / nn) * h;
                    double qy = k == nn ? py : py + Math.Sin(2 * Math.PI * k / nn) * h;
                    _pb.Set3(px, py, fx, fy, qx, qy);
                    Paint(_pb);
                    fx = qx; fy = qy;
                }
            }

            // ----- paint: solid, or the polygon cut into gradient bands -----

            void Paint(Poly q)
            {
                // Sends one polygon in user units to the output, solid or cut into gradient bands;
                // _pk and the colours come from the last SetPaint.
                if (q.N < 3) return;
                if (_pk == 1)
                {
                    Room(q.N);
                    for (int k = 0; k < q.N; k++) SetOut(k, q.X[k], q.Y[k], _sr, _sg, _sb, _sa);
                    _on = q.N;
                    ClipEmit();
                    return;
                }
                if (_pk == 2) { PaintLinear(q); return; }
                if (_pk == 3) PaintRadial(q);
            }

            // Cuts the polygon at each stop offset along the gradient axis; each piece interpolates between
            // its two stops.
            void PaintLinear(Poly q)
            {
                Poly cur = _pc, keep = _pe, band = _pd;
                cur.N = 0;
                // T holds each vertex's gradient coordinate.
                for (int k = 0; k < q.N; k++) cur.Add(q.X[k], q.Y[k], _ga * q.X[k] + _gb * q.Y[k] + _gc);
                int n = _g.N;
                // Stops are visited in increasing offset; each pass cuts off the part with t below
                // the stop and emits it as the band ending at that stop. E.g. stops 0 and 1 over a
                // polygon with t from 0.2 to 0.8 skip stop 0 and emit everything in band 0.
                for (int j = 0; j < n; j++)
                {
                    double off = _g.Off[j];
                    double tmin = double.MaxValue, tmax = double.MinValue;
                    for (int k = 0; k < cur.N; k++) { double t = cur.T[k]; if (t < tmin) tmin = t; if (t > tmax) tmax = t; }
                    // The whole polygon lies past this stop, so there is nothing to cut.
                    if (off <= tmin) continue;
                    // The whole polygon lies before this stop: it goes into band j-1 and painting
                    // ends.
                    if (off >= tmax) { EmitBand(cur, j - 1); return; }
                    // Cut points get t = off exactly, so neighbouring bands meet with matching
                    // colours.
                    Split(cur, _ga, _gb, _gc - off, keep, band, true, off);
                    if (band.N >= 3) EmitBand(band, j - 1);
                    // Nothing remains beyond the cut.
                    if (keep.N < 3) return;
                    var tmp = cur; cur = keep; keep = tmp;
                }
                // Whatever lies past the last stop takes the last stop's colour.
                EmitBand(cur, n - 1);
            }

            // Cuts the polygon into angular sectors, then each sector at the stop radii (chords, scaled so
            // they stay outside the true circle's midpoint).
            void PaintRadial(Poly q)
            {
                int n = _g.N;
                for (int s = 0; s < SECTORS; s++)
                {
                    double c0 = SecCos[s], s0 = SecSin[s], c1 = SecCos[s + 1], s1 = SecSin[s + 1];
                    // Two cuts through the centre keep the part whose unit-frame angle lies
                    // between sector edges s and s+1; at 48 sectors each wedge spans 7.5°.
                    Split(q, -s0 * _qax, c0 * _qby, c0 * _qcy - s0 * _qcx, _pc, null, false, 0);
                    if (_pc.N < 3) continue;
                    Split(_pc, s1 * _qax, -c1 * _qby, s1 * _qcx - c1 * _qcy, _pd, null, false, 0);
                    if (_pd.N < 3) continue;
                    for (int k = 0; k < _pd.N; k++)
                    {
                        double ux = _qax * _pd.X[k] + _qcx, uy = _qby * _pd.Y[k] + _qcy;
                        // T is the unit-frame radius, which is the radial gradient coordinate.
                        _pd.T[k] = Math.Sqrt(ux * ux + uy * uy);
                    }
                    double mc = MidCos[s], ms = MidSin[s];
                    Poly cur = _pd, keep = _pe, band = _pf;
                    bool done = false;
                    for (int j = 0; j < n; j++)
                    {
                        double off = _g.Off[j];
                        // A stop at offset 0 or below cuts nothing.
                        if (off <= 0) continue;
                        // The cut runs along the stop's chord in this sector: the outer side is
                        // kept and the side toward the centre is emitted as band j-1, with cut
                        // points set to t = off.
                        Split(cur, mc * _qax, ms * _qby, mc * _qcx + ms * _qcy - off * ChordK, keep, band, true, off);
                        if (band.N >= 3) EmitBand(band, j - 1);
                        if (keep.N < 3) { done = true; break; }
                        var tmp = cur; cur = keep; keep = tmp;
                    }
                    // The outermost remainder takes the last stop's colour.
                    if (!done) EmitBand(cur, n - 1);
                }
            }

            // band -1: before the first stop; band >= N-1: after the last; otherwise between band and band+1.
            void EmitBand(Poly p, int band)
            {
                if (p.N < 3) return;
                Room(p.N);
                var gr = _g;
                int n = gr.N, a, b;
                // Outside the stop range both ends are the same stop, giving a flat colour.
                if (band < 0) a = b = 0;
                else if (band >= n - 1) a = b = n - 1;
                else { a = band; b = band + 1; }
                double o0 = gr.Off[a], span = gr.Off[b] - o0;
                float r0 = gr.Col[a * 4], g0 = gr.Col[a * 4 + 1], b0 = gr.Col[a * 4 + 2], a0 = gr.Col[a * 4 + 3];
                float dr = gr.Col[b * 4] - r0, dg = gr.Col[b * 4 + 1] - g0, db = gr.Col[b * 4 + 2] - b0, da = gr.Col[b * 4 + 3] - a0;
                for (int k = 0; k < p.N; k++)
                {
                    // E.g. stops at 0.2 and 0.6 with a vertex at t 0.5 gives (0.5 - 0.2)/0.4 =
                    // 0.75 of the way to the second colour; values outside the band clamp to its
                    // ends.
                    double t = a == b ? 0 : (span > 0 ? (p.T[k] - o0) / span : 1);
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    float tf = (float)t;
                    // Stop alpha is multiplied by the paint alpha, which already includes opacity.
                    SetOut(k, p.X[k], p.Y[k], r0 + dr * tf, g0 + dg * tf, b0 + db * tf, (a0 + da * tf) * _sa);
                }
                _on = p.N;
                ClipEmit();
            }

            // Clip scratch must hold the polygon plus the points clipping may add.
            void Room(int n)
            {
                // Keeps 16 vertices of headroom beyond the polygon for points added by clipping.
                if (_ox.Length >= n + 16) return;
                int rn = (n + 16) * 2;
                Array.Resize(ref _ox, rn); Array.Resize(ref _oy, rn);
                Array.Resize(ref _or, rn); Array.Resize(ref _og, rn); Array.Resize(ref _ob, rn); Array.Resize(ref _oa, rn);
                Array.Resize(ref _cx, rn); Array.Resize(ref _cy, rn);
                Array.Resize(ref _cr, rn); Array.Resize(ref _cg, rn); Array.Resize(ref _cb, rn); Array.Resize(ref _ca, rn);
            }

            // ----- output: device transform, clip to the destination rect, fan to the sink -----

            void SetOut(int k, double x, double y, float r, float g, float b, float a)
            {
                // Maps a user-unit vertex to device coordinates with the item matrix and clamps
                // each colour channel to 0..1.
                _ox[k] = _m0 * x + _m2 * y + _m4;
                _oy[k] = _m1 * x + _m3 * y + _m5;
                _or[k] = r < 0 ? 0 : (r > 1 ? 1 : r);
                _og[k] = g < 0 ? 0 : (g > 1 ? 1 : g);
                _ob[k] = b < 0 ? 0 : (b > 1 ? 1 : b);
                _oa[k] = a < 0 ? 0 : (a > 1 ? 1 : a);
            }

            /// <summary>
            /// Clips the prepared polygon to the destination rectangle and fans it into triangles
            /// from vertex 0, so triangle k uses vertices 0, k and k+1.
            /// </summary>
            void ClipEmit()
            {
                int cn = _on;
                bool any = false;
                double vx0 = double.MaxValue, vy0 = double.MaxValue, vx1 = double.MinValue, vy1 = double.MinValue;
                for (int k = 0; k < cn; k++)
                {
                    // The vertex bounds decide both the early rejection and which sides need
                    // clipping.
                    if (_oa[k] > 0) any = true;
                    double ux = _ox[k], uy = _oy[k];
                    if (ux < vx0) vx0 = ux; if (ux > vx1) vx1 = ux;
                    if (uy < vy0) vy0 = uy; if (uy > vy1) vy1 = uy;
                }
                if (!any) return;                            // fully transparent
                if (vx1 <= _clx0 || vx0 >= _clx1 || vy1 <= _cly0 || vy0 >= _cly1) return;   // wholly outside
                // Each side is clipped only when the polygon reaches past it, and clipping stops
                // once fewer than three vertices remain.
                if (vx0 < _clx0) cn = ClipSide(cn, 0, _clx0, true);
                if (cn >= 3 && vx1 > _clx1) cn = ClipSide(cn, 0, _clx1, false);
                if (cn >= 3 && vy0 < _cly0) cn = ClipSide(cn, 1, _cly0, true);
                if (cn >= 3 && vy1 > _cly1) cn = ClipSide(cn, 1, _cly1, false);
                for (int k = 1; k + 1 < cn; k++)             // fan from vertex 0
                {
                    double ax = _ox[0], ay = _oy[0], bx = _ox[k], by = _oy[k], cx2 = _ox[k + 1], cy2 = _oy[k + 1];
                    if (!(Math.Abs((bx - ax) * (cy2 - ay) - (cx2 - ax) * (by - ay)) > 1e-9)) continue;   // zero-area triangle
                    if (_oa[0] <= 0 && _oa[k] <= 0 && _oa[k + 1] <= 0) continue;   // all-transparent triangle
                    _sink.Tri((float)ax, (float)ay, _or[0], _og[0], _ob[0], _oa[0],
                              (float)bx, (float)by, _or[k], _og[k], _ob[k], _oa[k],
                              (float)cx2, (float)cy2, _or[k + 1], _og[k + 1], _ob[k + 1], _oa[k + 1]);
                    // Only triangles actually handed to the sink are counted.
                    _tris++;
                }
            }

            // One Sutherland-Hodgman pass against an axis-aligned bound; colours are interpolated.
            private int ClipSide(int cn, int axis, double bound, bool keepGreater)
            {
                int w = 0;
                double[] cs = axis == 0 ? _ox : _oy;
                // prev and cur are signed distances, positive on the kept side.
                double prev = keepGreater ? cs[0] - bound : bound - cs[0];
                for (int k = 0; k < cn; k++)
                {
                    int j = k + 1 == cn ? 0 : k + 1;
                    double cur = keepGreater ? cs[j] - bound : bound - cs[j];
                    bool pin = prev >= 0, cin = cur >= 0;
                    if (pin) { _cx[w] = _ox[k]; _cy[w] = _oy[k]; _cr[w] = _or[k]; _cg[w] = _og[k]; _cb[w] = _ob[k]; _ca[w] = _oa[k]; w++; }
                    if (pin != cin)
                    {
                        // E.g. prev 3 and cur -1 give t = 0.75 from vertex k toward vertex j.
                        double t = prev / (prev - cur);
                        float tf = (float)t;
                        _cx[w] = (_ox[k] + (_ox[j] - _ox[k]) * t);
                        _cy[w] = (_oy[k] + (_oy[j] - _oy[k]) * t);
                        if (axis == 0) _cx[w] = bound; else _cy[w] = bound;   // exactly on the bound
                        _cr[w] = _or[k] + (_or[j] - _or[k]) * tf;
                        _cg[w] = _og[k] + (_og[j] - _og[k]) * tf;
                        _cb[w] = _ob[k] + (_ob[j] - _ob[k]) * tf;
                        _ca[w] = _oa[k] + (_oa[j] - _oa[k]) * tf;
                        w++;
                    }
                    prev = cur;
                }
                // The output arrays become the current ones by swapping references, so the next
                // pass reads the clipped polygon without copying.
                double[] tx = _ox; _ox = _cx; _cx = tx;
                double[] ty = _oy; _oy = _cy; _cy = ty;
                float[] t0 = _or; _or = _cr; _cr = t0;
                float[] t1 = _og; _og = _cg; _cg = t1;
                float[] t2 = _ob; _ob = _cb; _cb = t2;
                float[] t3 = _oa; _oa = _ca; _ca = t3;
                return w;
            }
        }
    }
}
