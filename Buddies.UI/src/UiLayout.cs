using System.Collections.Generic;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// Holds the committed layout vector and pushes it into placement, look, size and the blueprint
    /// palette; Version lets caches tell when any of that changed.
    /// </summary>
    public static class UiLayout
    {
        static UiTune _tune;           // the tune drawn (the held one while a knob is held); cleared when reset to contract
        static double[] _v;            // its aligned vector; null = reproduction (exact)
        static UiTune _kept;           // the accepted result, kept apart from a held tune
        static int _version;

        public static int Version { get { return _version; } }
        public static bool Active { get { return _v != null; } }
        public static string Name { get { return _tune == null ? null : _tune.Name; } }
        public static UiTune Tune { get { return _tune; } }
        public static event System.Action Changed;

        public static void Apply(UiTune t) { _live = false; _kept = t; ApplyCore(t, true); }

        static void ApplyCore(UiTune t, bool flush)
        {
            bool was = _v != null;
            // A tune with no changed dials counts as no tune, so Active stays false and every
            // lookup falls back to its default.
            if (t == null || t.ChangedCount() == 0) { _tune = null; _v = null; }
            else { _tune = t; _v = t.V; }
            // Bumped on every apply, even a no-op, so role caches keyed on it rebuild.
            _version++;
            ApplyPalette();
            // Skips the flush only when both the old and new state are reproduction, since nothing
            // drawn can differ.
            if (flush && (was || _v != null)) UIKit.Flush();
            var h = Changed;
            // A throwing subscriber is logged by type name only and never aborts the apply.
            if (h != null) { try { h(); } catch (System.Exception e) { UnityEngine.Debug.LogWarning("[UI] layout changed hook: " + e.GetType().Name); } }
        }

        // Live values while a knob is held: the UI is only flushed when a
        // HOUSE dial differs from the committed vector.
        static bool _live;
        static int[] _houseIds;
        public static bool LiveHeld { get { return _live; } }

        public static void SetLive(UiTune t)
        {
            _live = true;
            // While a knob is held, the UI flushes only if a HOUSE dial moved against the
            // committed vector; other dials repaint without a flush.
            ApplyCore(t, HouseDiffers(_kept != null ? _kept.V : null, t != null && t.ChangedCount() > 0 ? t.V : null));
        }

        // real render state for comparison: the committed vector, never the held
        static bool HouseDiffers(double[] a, double[] b)
        {
            // Built once on first use; knobs added to the schema later are not picked up.
            if (_houseIds == null)
            {
                var ids = new List<int>();
                foreach (var k in UiSchema.Knobs) if (k.Def.Screen == "HOUSE") ids.Add(k.Id);
                _houseIds = ids.ToArray();
            }
            var all = UiSchema.All;
            foreach (var i in _houseIds)
            {
                // A null vector reads as schema defaults, so null versus an unchanged tune
                // compares equal.
                double va = a != null ? a[i] : all[i].Def;
                double vb = b != null ? b[i] : all[i].Def;
                if (System.Math.Abs(va - vb) > 1e-9) return true;
            }
            return false;
        }

        // committed result only, without a flush
        public static void Reapply() { _live = false; ApplyCore(_kept, false); }

        // ---- original rect first, edit after --------------------------
        //
        // Every step keeps its hand-drawn Rect math untouched. It calls these
        // between rect and paint. No active vector is the common case and
        // costs one compare; an edited vector replaces the rectangle.
        public static Rect Place(UiPanel p, Rect r, UiAnchor a = UiAnchor.TopLeft)
        {
            // Guide sees the final rectangle, after any edit.
            if (Guide.On) { var g = PlaceCore(p, r, a); Guide.Placed(p, g); return g; }
            return PlaceCore(p, r, a);
        }

        static Rect PlaceCore(UiPanel p, Rect r, UiAnchor a)
        {
            // No vector or no panel returns the hand-drawn rect unchanged.
            if (_v == null || p == null) return r;
            float x = r.x, y = r.y, w = r.width, h = r.height;
            // Orientation is landscape only when width strictly exceeds height; a square screen
            // counts as portrait.
            if (!UiMath.Place(_v, p, Screen.width > Screen.height, UIKit.Scale, a, ref x, ref y, ref w, ref h))
                return r;
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Slot Base + 18 of a panel is read as a boolean; below 0.5 means the plate is off.
        /// </summary>
        public static bool PlateOff(UiPanel p)
        { return _v != null && p != null && _v[p.Base + 18] < 0.5; }

        // ---- colour intents -------------------------------------------
        public static float K(UiKnob k) { return _v == null ? k.D : (float)_v[k.Id]; }
        /// <summary>
        /// The cast truncates toward zero, so a dial at 2.9 gives 2.
        /// </summary>
        public static int KI(UiKnob k) { return _v == null ? (int)k.D : (int)_v[k.Id]; }
        public static bool KB(UiKnob k) { return _v == null ? k.D >= 0.5f : _v[k.Id] >= 0.5; }

        public static Color KC(UiKnob k)
        {
            float r, g, b, a;
            UiSchema.Rgba(_v == null ? k.Def.Def : _v[k.Id], out r, out g, out b, out a);
            return new Color(r, g, b, a);
        }

        // size code -> dial: with an active vector the dial replaces the code
        public static float Sz(UiKnob k, float code) { return _v == null ? code : (float)_v[k.Id]; }

        public static float HouseText { get { return _v == null ? 1f : (float)_v[UiSchema.HouseText.Id]; } }

        // ---- stateless look (LookStyle.Level / FlowCheck.Border) ------

        static Rgba G(Color c) { return new Rgba(c.r, c.g, c.b, c.a); }

        // live palette roles: rebuilt when the palette object or the layout
        // version changes
        static readonly Rgba[] _roles = new Rgba[14];
        static int _rolesVer = -1;

        static Rgba[] Roles()
        {
            Palette p = ArchiveTheme.P;
            // Rebuilt when either the palette object or the layout version changes; slots 0 and 13
            // are never written and stay default.
            if (p != _rolesFor || _rolesVer != _version)
            {
                _rolesFor = p; _rolesVer = _version;
                _roles[1] = G(p.Surface); _roles[2] = G(p.Deep); _roles[3] = G(p.Border);
                _roles[4] = G(p.Line); _roles[5] = G(p.Ink); _roles[6] = G(p.Dim);
                _roles[7] = G(p.Blue); _roles[8] = G(p.Teal); _roles[9] = G(p.Gold);
                _roles[10] = G(p.Red); _roles[11] = G(p.Green); _roles[12] = G(p.Scene);
            }
            return _roles;
        }

        static Palette _rolesFor;

        internal static bool Look(UiPanel p,
            ref Color fill, ref Color border, ref float radius, ref float borderPx, ref float glow, ref float lip)
        {
            // True means the caller keeps its own look; false is returned only when UiMath applied
            // a look and did not request a raise.
            if (_v == null || p == null) return true;
            var f = G(fill); var b = G(border);
            bool raise;
            if (!UiMath.Look(_v, p, Roles(), ref f, ref b, ref radius, ref borderPx, ref glow, ref lip, out raise)) return true;
            fill = new Color(f.R, f.G, f.B, f.A); border = new Color(b.R, b.G, b.B, b.A);
            return raise;
        }

        // ---- palette resolution (ArchiveTheme slot order) ---------------
        static Color Get(Palette p, int i)
        {
            // Slot order must match BP below; any index past 15 maps to Outline.
            switch (i) { case 0: return p.Bg; case 1: return p.BgTop; case 2: return p.Surface; case 3: return p.Deep;
                case 4: return p.Border; case 5: return p.Line; case 6: return p.Ink; case 7: return p.Dim;
                case 8: return p.Dim2; case 9: return p.Blue; case 10: return p.Teal; case 11: return p.Gold;
                case 12: return p.Red; case 13: return p.Green; case 14: return p.Grid; case 15: return p.Scene; default: return p.Outline; }
        }
        static void Set(Palette p, int i, Color c)
        {
            switch (i) { case 0: p.Bg = c; break; case 1: p.BgTop = c; break; case 2: p.Surface = c; break; case 3: p.Deep = c; break;
                case 4: p.Border = c; break; case 5: p.Line = c; break; case 6: p.Ink = c; break; case 7: p.Dim = c; break;
                case 8: p.Dim2 = c; break; case 9: p.Blue = c; break; case 10: p.Teal = c; break; case 11: p.Gold = c; break;
                case 12: p.Red = c; break; case 13: p.Green = c; break; case 14: p.Grid = c; break; case 15: p.Scene = c; break; default: p.Outline = c; break; }
        }

        /// <summary>
        /// Index i here must be the same palette slot as Get/Set case i.
        /// </summary>
        static readonly UiKnob[] BP = new UiKnob[] { UiSchema.BpBg, UiSchema.BpBgTop, UiSchema.BpSurface, UiSchema.BpDeep,
            UiSchema.BpBorder, UiSchema.BpLine, UiSchema.BpInk, UiSchema.BpDim, UiSchema.BpDim2, UiSchema.BpBlue,
            UiSchema.BpTeal, UiSchema.BpGold, UiSchema.BpRed, UiSchema.BpGreen, UiSchema.BpGrid, UiSchema.BpScene, UiSchema.BpOutline };

        // Changed palette dials -> BLUEPRINT. The palette reference never moves;
        // its original colours are saved the first time a dial leaves its default.
        static Color[] _bpCode;

        static void ApplyPalette()
        {
            // Lookup is retried on every apply until a "blueprint" theme exists; without it
            // palette dials do nothing.
            if (_bp == null) _bp = ArchiveTheme.All.Find(x => x.Id == "blueprint");
            if (_bp == null) return;
            if (_bpCode == null)
            {
                bool active = false;
                if (_v != null) foreach (var k in BP) if (System.Math.Abs(_v[k.Id] - k.Def.Def) > 1e-9) { active = true; break; }
                // Originals are captured only once a palette dial leaves its default, so a theme
                // left untouched is never snapshotted.
                if (!active) return;                       // nothing changed yet
                _bpCode = new Color[BP.Length];
                for (int i = 0; i < BP.Length; i++) _bpCode[i] = Get(_bp, i);
            }
            for (int i = 0; i < BP.Length; i++)
            {
                var k = BP[i];
                bool ch = _v != null && System.Math.Abs(_v[k.Id] - k.Def.Def) > 1e-9;
                // Unchanged dials restore the saved original, so resetting a dial undoes its
                // colour in place without replacing the palette object.
                Set(_bp, i, ch ? KC(k) : _bpCode[i]);
            }
        }

        static Palette _bp;
    }
}
