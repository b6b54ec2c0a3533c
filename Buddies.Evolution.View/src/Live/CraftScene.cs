/*
 * Gathers the craft view's two renderers, things and ways, behind one switch, and bakes trinket
 * looks from kit pieces. CraftScene binds the shared ThingLook kit before building both views. It
 * forwards each frame's Tick to them and unbinds the kit when disposed, so the views and
 * TrinketLook read a kit that is bound only for the scene's lifetime. TrinketLook builds its kit
 * piece names once and derives a maker's hue, group and taste from a seed string. Its Emit bakes a
 * frame plus one material head per anchor into the caller's bake context, colouring each head
 * through SlotColour.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using ValeStage = Buddies.Habitat.Stage.ValeStage;

namespace Buddies.Evolution.View.Live
{
    // Craft view: one gate for the whole frame over the things and the ways.
    // While hidden, Tick returns at once and Draws counts nothing.
    public sealed class CraftScene : IDisposable
    {
        public readonly ThingsView Things;
        public readonly WaysView Ways;

        public bool Shown { get { return _shown; } }
        private bool _shown = true;
        private bool _opened;               // past the first frame; see Tick(openFrame:)

        public CraftScene(UnityEngine.Transform world, KitSet kit, CraftKitInfo info,
                          ValeWorld W, ValeMath.Terrain T)
        {
            // The shared look is bound before either view is built, and Dispose unbinds it only
            // after both views are gone.
            ThingLook.Bind(kit, info);
            Things = new ThingsView(world, W, T);
            Ways = new WaysView(world, W, T);
        }

        public void Show(bool on)
        {
            // Repeating the current state does nothing, so the views are told only on a real
            // change.
            if (on == _shown) return;
            _shown = on;
            Things.Show(on);
            Ways.Show(on);
        }

        // openFrame lets the first frame bake a larger burst at once.
        public void Tick(float dt, float t, ValeShared v, ValeStage stage,
                         List<ResidentView> views, TouchFx fx)
        {
            // A hidden scene or a null shared state leaves _opened false, so the first frame that
            // really runs still passes openFrame true.
            if (!_shown || v == null) return;
            Things.Update(dt, t, v, stage, views, fx, openFrame: !_opened);
            Ways.Update(dt, v, stage, openFrame: !_opened);
            // Set after both views have had their open frame; every later tick passes openFrame
            // false.
            _opened = true;
        }

        /// <summary>
        /// A hidden scene reports zero even though the views keep their own counts.
        /// </summary>
        public int Draws { get { return _shown ? Things.Draws + Ways.Draws : 0; } }

        public void Dispose()
        {
            Things.Dispose();
            Ways.Dispose();
            ThingLook.Unbind();
        }
    }

    // Trinket looks: kit piece names per design and per material kind,
    // baked by Emit.
    public static class TrinketLook
    {
        public const float SIZE_K = 1.1f;

        /// <summary>
        /// Names indexed by design (_frame...) and by material kind (_mat...), all filled together
        /// by Names.
        /// </summary>
        private static string[] _frame, _frameHue, _frameSeam, _frameGlow,
                                _matName, _matGlow, _matHue, _matSeam;
        public static bool Drawn { get { return ThingLook.Drawn; } }

        private static void Names()
        {
            // _frame is assigned last below, so once it is non-null every other array is already
            // filled.
            if (_frame != null) return;
            int n = 8;
            string[] frame = new string[n], fh = new string[n],
                     fs = new string[n], fg = new string[n];
            var designs = TrinketDesign.KEYS;
            // Design index 0 gets no names; its slots stay null.
            for (int k = 1; k < n; k++)
            {
                string b = "trinket_" + designs[k] + "_frame";
                frame[k] = b; fh[k] = b + "_hue"; fs[k] = b + "_seam"; fg[k] = b + "_glow";
            }
            // One name set per KIND_INFO entry, indexed by material kind.
            int m = Norvanor.KIND_INFO.Length;
            string[] mat = new string[m], mg = new string[m],
                     mh = new string[m], ms = new string[m];
            for (int k = 0; k < m; k++)
            {
                string b = "trinket_mat_" + Norvanor.KIND_INFO[k].Name;
                mat[k] = b; mg[k] = b + "_glow"; mh[k] = b + "_hue"; ms[k] = b + "_seam";
            }
            _frameHue = fh; _frameSeam = fs; _frameGlow = fg;
            _matName = mat; _matGlow = mg; _matHue = mh; _matSeam = ms;
            _frame = frame;
        }

        public static KitMeshData Frame(int design)
        {
            // Checked before the array is touched, so an invalid design never indexes _frame.
            if (!TrinketDesign.Valid(design)) return null;
            Names();
            return ThingLook.Piece(_frame[design]);
        }

        private static KitMeshData Mat(int kind)
        {
            Names();
            // Out-of-range kinds, negative ones included, give null instead of throwing.
            if (kind < 0 || kind >= _matName.Length) return null;
            return ThingLook.Piece(_matName[kind]);
        }

        // MakerOf: hue, group 0-15, taste 0-3. Derived once per maker string
        // and cached; the cache is cleared past 256 entries so it stays bounded.
        private static readonly System.Collections.Generic.Dictionary<string, int> _maker
            = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>
        /// Packs hue into bits 0-9, group into bits 10-13 and taste into bits 14-15 of one int. For
        /// hue 300, group 5 and taste 2 this gives 300 | 5&lt;&lt;10 | 2&lt;&lt;14 = 38188, which
        /// unpacks back to 300, 5 and 2. Wider values are masked, so a hue of 1100 comes back as
        /// 76.
        /// </summary>
        private static void MakerOf(string seed, int fallbackHue, int fallbackGroup,
                                    out int hue, out int group, out int taste)
        {
            hue = fallbackHue; group = fallbackGroup; taste = 0;
            // A null or empty seed keeps both fallbacks with taste 0 and never touches the cache.
            if (string.IsNullOrEmpty(seed)) return;
            int packed;
            if (!_maker.TryGetValue(seed, out packed))
            {
                var tx = Taste.OfSeed(seed);
                var nature = Nature.OfSeed(seed);
                packed = (tx.Hue & 1023) | ((nature.Group & 15) << 10)
                         | ((tx.Colour & 3) << 14);
                // The check runs before the insert, so the cache reaches at most 257 entries
                // before it is emptied in one go.
                if (_maker.Count > 256) _maker.Clear();
                _maker[seed] = packed;
            }
            hue = packed & 1023; group = (packed >> 10) & 15; taste = (packed >> 14) & 3;
        }

        // Taste 1 takes the COMP rows, taste 2 steps the hue round the wheel,
        // any other taste takes the NEAR rows. The variant shifts the hue last.
        private static readonly double[] COMP_H = { 0, 180, 0, 180, 0 };
        private static readonly double[] COMP_S = { .78, .70, .40, .40, .78 };
        private static readonly double[] COMP_L = { .60, .58, .72, .72, .38 };
        private static readonly double[] NEAR_H = { 0, 9, -7, 0, 11 };
        private static readonly double[] NEAR_S = { .74, .42, .78, .25, .70 };
        private static readonly double[] NEAR_L = { .60, .70, .42, .82, .32 };

        public static UnityEngine.Color SlotColour(int kind, int hue, int taste,
                                                   int idx, int var)
        {
            double h = hue, s, l;
            // Maps any idx, negative too, onto rows 0-4; idx -2 gives row 3.
            int p = ((idx % 5) + 5) % 5;
            // Example: taste 1, hue 30, idx 3, var 1 and kind 15 give h = 30 + 180 + 7 = 217, s =
            // 0.40 * 0.45 = 0.18 and l = 0.72. Taste 2 spreads the five rows 72 degrees apart at a
            // fixed saturation and lightness.
            if (taste == 1) { h += COMP_H[p]; s = COMP_S[p]; l = COMP_L[p]; }
            else if (taste == 2) { h += 72 * p; s = 0.78; l = 0.60; }
            else { h += NEAR_H[p]; s = NEAR_S[p]; l = NEAR_L[p]; }
            h += 7 * var;
            // Kinds 15 and 14 are muted after the row's saturation is picked.
            if (kind == 15) s *= 0.45;
            else if (kind == 14) s *= 0.80;
            // The hue is rounded and wrapped into 0-359 before it is scaled to 0-1, so -10 becomes
            // 350.
            var rgb = ThreeCol.Hsl(((int)System.Math.Round(h) % 360 + 360) % 360 / 360.0, s, l);
            return new UnityEngine.Color(rgb.x, rgb.y, rgb.z, 1f);
        }

        // A material piece's half-height: the kit's "hh" ref when it has one,
        // else half the piece's own height.
        private static float HalfH(int kind, KitMeshData k)
        {
            Names();
            var info = ThingLook.Info;
            // With no piece, the half-height falls back to 0.1.
            float half = k != null ? (k.MaxY - k.MinY) * 0.5f : 0.1f;
            return info != null && kind >= 0 && kind < _matName.Length
                ? info.Ref(_matName[kind], "hh", half) : half;
        }

        // Bakes a trinket's frame and one material head per anchor; returns
        // the number of parts baked.
        public static int Emit(BakeCtx x, DecorItem item, M34 m, int slot, int role,
                               bool grey, int i)
        {
            // A null item or an invalid design bakes nothing and reports zero parts.
            if (item == null || !TrinketDesign.Valid(item.Craft)) return 0;
            Names();
            KitMeshData dk = Frame(item.Craft);
            if (dk == null) return 0;
            int hue, group, taste;
            // The item's own maker is used first, then the bake owner. When both are missing, the
            // context's hue and group are kept.
            MakerOf(item.Maker ?? x.Owner, x.Hue, x.Group, out hue, out group, out taste);
            float cL = HomeLook.Code(slot, role, 0);
            float cG = HomeLook.Code(slot, role, 4);
            // A grey bake passes shade mode 2 and skips every glow layer, so only the frame and
            // the heads are baked, all in white.
            int noShade = grey ? 2 : 0;
            HomeBake.Lit(x, dk, m, false, cL, 1f, noShade, UnityEngine.Color.white, 0, 0, 1, null);
            // Counts the frame plus each head baked; glow layers are not counted.
            int parts = 1;
            // Per-item glow phase in 0-1, so i = 3 gives 0.87. Each head adds 0.13 per anchor
            // index, wrapped into 0-1.
            float ph = (i * 0.29f) % 1f;
            if (!grey)
            {
                KitMeshData fh = ThingLook.Piece(_frameHue[item.Craft]);
                if (fh != null) HomeBake.Glow(x, fh, m, false, cG, ThingLook.HueLight(hue), ph, 0, 1, null);
                KitMeshData fs = ThingLook.Piece(_frameSeam[item.Craft]);
                if (fs != null) HomeBake.Glow(x, fs, m, false, cG, ThingLook.GroupLight(group), ph, 0, 1, null);
                KitMeshData fg = ThingLook.Piece(_frameGlow[item.Craft]);
                if (fg != null) HomeBake.Glow(x, fg, m, false, cG, UnityEngine.Color.white, ph, 0, 1, null);
            }
            int packed = item.Mats;
            int nm = Craft.MatCount(packed);
            // These designs add one to every slot's colour index, so each anchor takes the odd row
            // of its pair.
            bool twoToned = item.Craft == 3
                            || item.Craft == 5
                            || item.Craft == 6;
            var info = ThingLook.Info;
            CraftKitInfo.Anchor[] slots = null;
            info?.Anchors.TryGetValue(TrinketDesign.KEYS[item.Craft], out slots);
            // Without kit anchors for this design, three default anchors are used.
            int count = slots != null ? slots.Length : 3;
            for (int mi = 0; mi < count; mi++)
            {
                CraftKitInfo.Anchor a;
                if (slots != null) a = slots[mi];
                else
                {
                    // The default anchors sit at 0, 120 and 240 degrees on a 0.24 radius, at 60%
                    // of the frame's top height.
                    double th = mi * Math.PI * 2.0 / 3.0;
                    a = new CraftKitInfo.Anchor { Slot = mi, Mode = 'c',
                        X = (float)(Math.Cos(th) * 0.24), Y = dk.MaxY * 0.6f,
                        Z = (float)(Math.Sin(th) * 0.24), Scale = 1f };
                }
                // An anchor picks a packed material by its slot modulo the material count, so with
                // two materials slots 0, 1 and 2 take materials 0, 1 and 0. With no materials, the
                // item's single kind is used.
                int w = nm > 0 ? a.Slot % nm : 0;
                int kw = nm > 0 ? Craft.MatKind(packed, w) : item.Kind;
                KitMeshData dm = Mat(kw);
                if (dm == null) continue;
                float sc = a.Scale > 0f ? a.Scale : 1f;
                float hh = HalfH(kw, dm);
                // Mode 'h' moves the head down and mode 's' moves it up by its scaled half-height
                // from the anchor's Y; any other mode uses Y as it is.
                double lift = a.Mode == 'h' ? (a.Y - hh * sc) : a.Mode == 's' ? (a.Y + hh * sc) : a.Y;
                // Applied as translate, then yaw, then roll. The scale goes innermost in sm, so it
                // never moves the anchor point.
                M34 um = m.Mul(M34.Translate(a.X, lift, a.Z))
                          .Mul(M34.TurnY(-a.Yaw * Math.PI / 180.0))
                          .Mul(M34.TurnZ(-a.Roll * Math.PI / 180.0));
                M34 sm = um.Mul(M34.Scale(sc));
                int var = nm > 0 ? Craft.MatVar(packed, w) : 0;
                // The body colour uses the item's hue; the maker's hue and group feed only the
                // glow layers.
                UnityEngine.Color c = SlotColour(kw, item.Hue, taste,
                    a.Slot * 2 + (twoToned ? 1 : 0), var + (item.Var & 3));
                HomeBake.Lit(x, dm, sm, false, cL, 1f, noShade,
                             grey ? UnityEngine.Color.white : c, 0, 0, 1, null);
                parts++;
                if (!grey && kw >= 0 && kw < _matGlow.Length)
                {
                    KitMeshData gw = ThingLook.Piece(_matGlow[kw]);
                    if (gw != null) HomeBake.Glow(x, gw, sm, false, cG, UnityEngine.Color.white, (ph + 0.13f * mi) % 1f, 0, 1, null);
                    KitMeshData gh = ThingLook.Piece(_matHue[kw]);
                    if (gh != null) HomeBake.Glow(x, gh, sm, false, cG, ThingLook.HueLight(hue), (ph + 0.13f * mi) % 1f, 0, 1, null);
                    KitMeshData gs = ThingLook.Piece(_matSeam[kw]);
                    if (gs != null) HomeBake.Glow(x, gs, sm, false, cG, ThingLook.GroupLight(group), (ph + 0.13f * mi) % 1f, 0, 1, null);
                }
            }
            return parts;
        }
    }
}
