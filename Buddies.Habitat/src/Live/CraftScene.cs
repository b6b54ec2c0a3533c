/*
 * Bundles the crafted-thing renderers behind one switch and bakes trinket decor for them.
 * CraftScene binds the craft kit into ThingLook before it builds its two views, the things view
 * and the paving-ways view. It forwards Show, the per-frame Tick and Dispose to both views, and
 * Dispose unbinds the kit only after both are gone. TrinketLook bakes one decor item into a shared
 * builder: a frame, then one mat per anchor. Each piece gets glowing twin pieces tinted from the
 * maker's hue, group and taste, and these are looked up once per seed and cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The crafted things in the scene. Binds the craft kit and owns both
    /// renderer views, the free-standing things and the paving ways.
    /// </summary>
    public sealed class CraftScene : IDisposable
    {
        public readonly ThingsView Things;
        public readonly WaysView Ways;
        private bool _opened;
        /// <summary>
        /// Starts true, so the first Show(false) reaches both views and a Show(true) before it does
        /// nothing.
        /// </summary>
        private bool _shown = true;
        public bool Shown { get { return _shown; } }

        public CraftScene(Transform world, Kit.KitSet kit, CraftKitInfo info, ValeWorld W,
            ValeMath.Terrain T)
        {
            // The kit is bound before either view exists and stays bound until Dispose has
            // disposed both views.
            ThingLook.Bind(kit, info);
            Things = new ThingsView(world, W, T);
            Ways = new WaysView(world, W, T);
        }

        public void Show(bool on)
        {
            // Repeated calls with the same value are dropped, so the views only see real changes.
            if (on == _shown) return;
            _shown = on;
            Things.Show(on);
            Ways.Show(on);
        }

        /// <summary>Once a frame; the first call is the opening frame.</summary>
        public void Tick(float dt, float t, ValeShared v, ValeStage stage,
            List<ResidentView> views, TouchFx fx)
        {
            // While hidden or without shared state nothing ticks and _opened stays false, so the
            // first frame that really runs still passes openFrame true; in the ways view that
            // lifts the per-frame rebake cap from 1 to MAX.
            if (!_shown || v == null) return;
            Things.Update(dt, t, v, stage, views, fx, !_opened);
            Ways.Update(dt, v, stage, !_opened);
            // Set only after both views have had their opening frame.
            _opened = true;
        }

        /// <summary>Calls this frame, as the live tallies keep them.</summary>
        public int Draws { get { return _shown ? Things.Draws + Ways.Draws : 0; } }

        public void Dispose()
        {
            Things.Dispose();
            Ways.Dispose();
            ThingLook.Unbind();
        }
    }

    /// <summary>
    /// Trinkets. A decor item is drawn as a little frame with a mat on each of
    /// its anchors, coloured after the maker's taste, with glowing twins for
    /// the frame and the mats.
    /// </summary>
    public static class TrinketLook
    {
        public const float SIZE_K = 1.1f;

        private static string[] _frame, _frameHue, _frameSeam, _frameGlow;
        private static string[] _matName, _matGlow, _matHue, _matSeam;
        public static bool Drawn { get { return ThingLook.Drawn; } }

        /// <summary>
        /// Builds the piece-name tables once. _frame is assigned last because it is the guard, so
        /// once it is non-null every other table is already filled.
        /// </summary>
        private static void Names()
        {
            if (_frame != null) return;
            var f = new string[8]; var fh = new string[8]; var fs = new string[8]; var fg = new string[8];
            // Designs run 1 to 7; entry 0 of each frame table stays null.
            for (var d = 1; d < 8; d++)
            {
                var bb = "trinket_" + TrinketDesign.KEYS[d] + "_frame";
                f[d] = bb; fh[d] = bb + "_hue"; fs[d] = bb + "_seam"; fg[d] = bb + "_glow";
            }
            var n = Norvanor.KIND_INFO.Length;
            var mn = new string[n]; var mg = new string[n]; var mh = new string[n]; var ms = new string[n];
            for (var k = 0; k < n; k++)
            {
                var bb = "trinket_mat_" + Norvanor.KIND_INFO[k].Name;
                mn[k] = bb; mg[k] = bb + "_glow"; mh[k] = bb + "_hue"; ms[k] = bb + "_seam";
            }
            _frameHue = fh; _frameSeam = fs; _frameGlow = fg;
            _matName = mn; _matGlow = mg; _matHue = mh; _matSeam = ms;
            _frame = f;
        }

        public static KitMeshData Frame(int design)
        {
            // Design is checked before it indexes the frame table.
            if (!TrinketDesign.Valid(design)) return null;
            Names();
            return ThingLook.Piece(_frame[design]);
        }

        private static KitMeshData Mat(int kind)
        {
            Names();
            // An out-of-range kind yields null, which the Emit loop skips.
            return kind < 0 || kind >= _matName.Length ? null : ThingLook.Piece(_matName[kind]);
        }

        /// <summary>
        /// Packed maker traits keyed by seed with ordinal comparison; see MakerOf for the layout.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> _maker =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>Who made it: hue, group and taste read off the maker's seed, cached.</summary>
        private static void MakerOf(string seed, int fallbackHue, int fallbackGroup, out int hue,
            out int group, out int taste)
        {
            hue = fallbackHue;
            group = fallbackGroup;
            taste = 0;
            // A null or empty seed returns the fallbacks with taste 0 and touches no cache.
            if (string.IsNullOrEmpty(seed)) return;
            int packed;
            if (!_maker.TryGetValue(seed, out packed))
            {
                var t = Taste.OfSeed(seed);
                var n = Nature.OfSeed(seed);
                // Hue takes the low 10 bits, group 4 bits from bit 10, and taste 2 bits from bit
                // 14. For example, hue 200, group 3 and colour 2 pack to 200 + 3072 + 32768 =
                // 36040, and unpacking gives 200, 3 and 2 back.
                packed = (t.Hue & 1023) | ((n.Group & 15) << 10) | ((t.Colour & 3) << 14);
                // Once more than 256 seeds are cached, the whole cache is dropped before the new
                // entry is stored.
                if (_maker.Count > 256) _maker.Clear();
                _maker[seed] = packed;
            }
            hue = packed & 1023;
            group = (packed >> 10) & 15;
            taste = (packed >> 14) & 3;
        }

        // Complements 0/180, near-run +9/-7/+11, and a 0/72 rainbow.
        private static readonly double[] COMP_H = { 0, 180, 0, 180, 0 };
        private static readonly double[] COMP_S = { 0.78, 0.70, 0.40, 0.40, 0.78 };
        private static readonly double[] COMP_L = { 0.60, 0.58, 0.72, 0.72, 0.38 };
        private static readonly double[] NEAR_H = { 0, 9, -7, 0, 11 };
        private static readonly double[] NEAR_S = { 0.74, 0.42, 0.78, 0.25, 0.70 };
        private static readonly double[] NEAR_L = { 0.60, 0.70, 0.42, 0.82, 0.32 };

        /// <summary>
        /// The colour of one mat slot. Index is the emit order; taste is the maker's.
        /// </summary>
        public static Color SlotColour(int kind, int hue, int taste, int idx, int var)
        {
            double h;
            double s;
            double l;
            // Wraps any index, negative ones included, into 0..4: -1 gives 4 and 7 gives 2.
            var j = ((idx % 5) + 5) % 5;
            // Taste 1 uses the complement tables, taste 2 steps round the wheel 72 degrees a slot,
            // and any other taste uses the near-run tables.
            if (taste == 1)
            {
                h = hue + COMP_H[j];
                s = COMP_S[j];
                l = COMP_L[j];
            }
            else if (taste == 2)
            {
                h = hue + 72.0 * j;
                s = 0.78;
                l = 0.60;
            }
            else
            {
                h = hue + NEAR_H[j];
                s = NEAR_S[j];
                l = NEAR_L[j];
            }
            // Each variant step turns the hue by a further 7 degrees.
            h += 7.0 * var;
            // Kind 15 keeps 45% of its saturation and kind 14 keeps 80%.
            if (kind == 15) s *= 0.45;
            else if (kind == 14) s *= 0.8;
            // Hue is rounded, wrapped into 0..359 and scaled to 0..1. With hue 350, taste 1, idx 1
            // and var 1: 350 + 180 + 7 = 537, which wraps to 177 and gives 177/360.
            var c = ThreeCol.Hsl(((int)System.Math.Round(h) % 360 + 360) % 360 / 360.0, s, l);
            return new Color(c.x, c.y, c.z, 1f);
        }

        private static float HalfH(int kind, KitMeshData k)
        {
            Names();
            var i = ThingLook.Info;
            // The half height is half the mesh's Y extent, or 0.1 with no mesh. When the kit info
            // is present, its "hh" entry for the mat may override that, with the measured value as
            // default.
            var raw = k != null ? (k.MaxY - k.MinY) * 0.5f : 0.1f;
            return i == null || kind < 0 || kind >= _matName.Length
                ? raw : i.Ref(_matName[kind], "hh", raw);
        }

        /// <summary>
        /// One trinket's whole body in a builder, the frame plus one mat per anchor.
        /// Returns the number of lit pieces written.
        /// </summary>
        public static int Emit(BakeCtx x, DecorItem item, M34 m, int slot, int role,
            bool grey, int i)
        {
            // A null item or an invalid design writes nothing and returns 0.
            if (item == null || !TrinketDesign.Valid(item.Craft)) return 0;
            Names();
            var frame = Frame(item.Craft);
            if (frame == null) return 0;
            int hue, group, taste;
            // An item without a maker seed takes the builder owner's seed, with the builder's hue
            // and group as fallbacks.
            MakerOf(item.Maker != null ? item.Maker : x.Owner, x.Hue, x.Group, out hue,
                out group, out taste);

            var colour = HomeLook.Code(slot, role, 0);
            var glow = HomeLook.Code(slot, role, 4);
            // A grey item draws with id 2, skips every glow pass and leaves its mats untinted
            // white.
            var id = grey ? 2 : 0;
            HomeBake.Lit(x, frame, m, false, colour, 1, id, Color.white, 0, 0, 1);
            // The frame counts as the first lit piece.
            var count = 1;
            // Spreads glow pulses between items, 0.29 of a cycle per index.
            var phase = (i * 0.29f) % 1f;
            if (!grey)
            {
                var fh = ThingLook.Piece(_frameHue[item.Craft]);
                if (fh != null) HomeBake.Glow(x, fh, m, false, glow, ThingLook.HueLight(hue), phase, 0, 1);
                var fs = ThingLook.Piece(_frameSeam[item.Craft]);
                if (fs != null) HomeBake.Glow(x, fs, m, false, glow, ThingLook.GroupLight(group), phase, 0, 1);
                var fg = ThingLook.Piece(_frameGlow[item.Craft]);
                if (fg != null) HomeBake.Glow(x, fg, m, false, glow, Color.white, phase, 0, 1);
            }

            var kit = item.Mats;
            var n = Craft.MatCount(kit);
            // Designs 3, 5 and 6 take the odd colour indices, so their palette is offset by one
            // from the others.
            var english = item.Craft == 3 || item.Craft == 5 || item.Craft == 6;
            var info = ThingLook.Info;
            CraftKitInfo.Anchor[] ans = null;
            if (info != null) info.Anchors.TryGetValue(TrinketDesign.KEYS[item.Craft], out ans);
            // Without kit anchors there are three default anchors, 120 degrees apart on a circle
            // of radius 0.24, at 60% of the frame's top.
            var slots = ans != null ? ans.Length : 3;
            for (var s = 0; s < slots; s++)
            {
                CraftKitInfo.Anchor an;
                if (ans != null) an = ans[s];
                else
                {
                    var ang = s * Math.PI * 2.0 / 3.0;
                    an = new CraftKitInfo.Anchor { Slot = s, Mode = 'c', X = (float)(Math.Cos(ang) * 0.24),
                        Y = frame.MaxY * 0.6f, Z = (float)(Math.Sin(ang) * 0.24), Scale = 1f };
                }
                // Anchors share the mats by slot modulo mat count: 5 anchors over 2 mats take mats
                // 0, 1, 0, 1, 0. With no mats at all, the item's own kind is used.
                var j = n > 0 ? an.Slot % n : 0;
                var kind = n > 0 ? Craft.MatKind(kit, j) : item.Kind;
                var md = Mat(kind);
                if (md == null) continue;
                var sc = an.Scale > 0 ? an.Scale : 1f;
                var hh = HalfH(kind, md);
                // Mode 'h' hangs the mat below the anchor by its scaled half height, mode 's'
                // seats it on top, and any other mode centres it on the anchor.
                var lift = an.Mode == 'h' ? an.Y - hh * sc
                    : an.Mode == 's' ? an.Y + hh * sc : an.Y;
                // Translate, then yaw, then roll, then scale; the degree angles are negated and
                // turned into radians.
                var tm = m.Mul(M34.Translate(an.X, lift, an.Z));
                tm = tm.Mul(M34.TurnY(-an.Yaw * Math.PI / 180.0));
                tm = tm.Mul(M34.TurnZ(-an.Roll * Math.PI / 180.0));
                var lm = tm.Mul(M34.Scale(sc));
                var v = n > 0 ? Craft.MatVar(kit, j) : 0;
                // The base hue is the item's own, and the variant adds the mat's variant to the
                // low two bits of the item's.
                var c = SlotColour(kind, item.Hue, taste, an.Slot * 2 + (english ? 1 : 0),
                    v + (item.Var & 3));
                HomeBake.Lit(x, md, lm, false, colour, 1, id, grey ? Color.white : c, 0, 0, 1);
                count++;
                if (!grey && kind >= 0 && kind < _matGlow.Length)
                {
                    var mgm = ThingLook.Piece(_matGlow[kind]);
                    if (mgm != null) HomeBake.Glow(x, mgm, lm, false, glow, Color.white,
                        (phase + 0.13f * s) % 1f, 0, 1);
                    var mhm = ThingLook.Piece(_matHue[kind]);
                    if (mhm != null) HomeBake.Glow(x, mhm, lm, false, glow, ThingLook.HueLight(hue),
                        (phase + 0.13f * s) % 1f, 0, 1);
                    var mss = ThingLook.Piece(_matSeam[kind]);
                    if (mss != null) HomeBake.Glow(x, mss, lm, false, glow, ThingLook.GroupLight(group),
                        (phase + 0.13f * s) % 1f, 0, 1);
                }
            }
            // One for the frame plus one for each mat actually drawn.
            return count;
        }
    }
}
