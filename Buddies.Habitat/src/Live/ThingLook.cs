using System;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The view of a crafted thing. It maps each drawn class to its kit pieces by name
    /// (thing_&lt;key&gt;_v&lt;v&gt;_&lt;role&gt;, with _hue / _seam / _glow twins). It also works out
    /// the arrangement, the placement, the ornament poses, the lamp's light point and
    /// the yard motion that the renderer uses. The display knobs are read from the
    /// UI layout switches.
    /// </summary>
    public static class ThingLook
    {
        /// <summary>The bound kit set; null until one is bound.</summary>
        public static KitSet Kit;
        /// <summary>The catalogue's per-class information; null until bound.</summary>
        public static CraftKitInfo Info;
        /// <summary>Bumped on every bind/unbind.</summary>
        public static int BindStamp;
        /// <summary>The classes the view draws (keys 0..19).</summary>
        public const int N_DRAWN = 20;

        // ---- piece names: thing_<key>_v<v>_<role> ------------------------------------
        static string[][] _roles;      // [key] role names, arrival order
        static bool[][] _leg;          // [key][part] "leg"/"post"
        static string[][][] _lit;      // [key][variant][part] lit names
        static string[][][] _hue;      // … + "_hue"
        static string[][][] _seam;     // … + "_seam"
        static string[][][] _glow;     // … + "_glow"
        static string[][] _base;       // [key][variant] the variant's base name
        public const int T_HUE = 1, T_SEAM = 2, T_GLOW = 3;

        // ---- the radii, cached ----------------------------------------------------------
        static float[][] _radius;      // [key][variant]

        // ---- the fence order, cached per variant ----------------------------------------
        static int[][] _fence;         // [variant] post → fence piece
        static Thing _fenceRef;
        public const int K_LIT = 0, K_LIGHT = 5;

        // ---- ornament names ----------------------------------------------------------
        static string[][] _orn;
        static string[][] _ornHue, _ornSeam, _ornGlow;

        // ---- the lamp's light point, per variant ----------------------------------------
        static Vector3[] _lampAt;

        // ---- the yard motion's swing ----------------------------------------------------
        public const float SWING_PERIOD = 2.6f, SWING_ARC = 0.42f, SWING_PUSHED = 0.6f;

        // ---- knobs: the craft layout switches -------------------------------------------
        public static bool KnobOn { get { return UiLayout.KB(Buddies.UI.Kit.UiSchema.ValeCraft); } }
        public static float KWonky { get { return UiLayout.K(Buddies.UI.Kit.UiSchema.ValeCraftWonky); } }
        public static float KLamps { get { return UiLayout.K(Buddies.UI.Kit.UiSchema.ValeCraftLamps); } }
        public static float KKite { get { return UiLayout.K(Buddies.UI.Kit.UiSchema.ValeCraftKite); } }
        public static float KSwing { get { return UiLayout.K(Buddies.UI.Kit.UiSchema.ValeCraftSwing); } }
        public static float KWire { get { return UiLayout.K(Buddies.UI.Kit.UiSchema.ValeCraftWire); } }
        public static float KGlow { get { return UiLayout.K(Buddies.UI.Kit.UiSchema.ValeCraftGlow); } }
        public static bool KOrnaments { get { return UiLayout.KB(Buddies.UI.Kit.UiSchema.ValeCraftOrnaments); } }

        // ------------------------------ bind / unbind ------------------------------

        /// <summary>Publish the kit set and the catalogue information, and drop every
        /// derived cache.</summary>
        public static void Bind(KitSet kit, CraftKitInfo info)
        {
            Kit = kit; Info = info; BindStamp++;
            _fence = null; _lampAt = null; _radius = null;
        }
        public static void Unbind()
        {
            Kit = null; Info = null; BindStamp++;
            _fence = null; _lampAt = null; _radius = null;
        }
        public static bool Drawn { get { return Kit != null && KnobOn; } }

        /// <summary>One piece, by name (null → null).</summary>
        public static KitMeshData Piece(string name)
        {
            KitSet k = Kit;
            return k != null && name != null ? k.Get(name) : null;
        }

        // ------------------------------ names ------------------------------

        static void Names()
        {
            // Built once per domain and never rebuilt by Bind; _lit is published last, so a reader
            // that sees it non-null also sees every other table filled.
            if (_lit != null) return;
            // Classes past the recipe list get no names, which is why Drawable checks both bounds
            // before any table is indexed.
            int n = System.Math.Min(N_DRAWN, CraftRecipes.ALL.Length);
            var roles = new string[n][]; var leg = new bool[n][];
            var lit = new string[n][][]; var hue = new string[n][][];
            var seam = new string[n][][]; var glow = new string[n][][];
            var bases = new string[n][];
            for (int k = 0; k < n; k++)
            {
                RecipeSpec r = CraftRecipes.ALL[k];
                // the role table, expanded: role:N → role0 .. role{N-1}; a single role keeps its name
                var roleList = new System.Collections.Generic.List<string>(8);
                var legList = new System.Collections.Generic.List<bool>(8);
                foreach (string e in ROLE_TABLE[k].Split(','))
                {
                    string[] a = e.Split(':');
                    // Every ROLE_TABLE entry must carry a count; an entry without one throws here
                    // rather than being skipped.
                    int m = int.Parse(a[1], CultureInfo.InvariantCulture);
                    for (int c = 0; c < m; c++)
                    {
                        // Example: "stone:3" gives stone0, stone1, stone2, while "cup:1" stays
                        // plain cup, so a piece name reads thing_<key>_v0_cup.
                        roleList.Add(m > 1 ? a[0] + c.ToString(CultureInfo.InvariantCulture) : a[0]);
                        // Both the numbered and the single forms of leg and post are marked, since
                        // the test is on the role before numbering.
                        legList.Add(a[0] == "leg" || a[0] == "post");
                    }
                }
                roles[k] = roleList.ToArray(); leg[k] = legList.ToArray();
                // A class reporting zero variants still gets one set of names, so variant 0 always
                // exists for the fallbacks.
                int V = System.Math.Max(1, r.Variants);
                lit[k] = new string[V][]; hue[k] = new string[V][];
                seam[k] = new string[V][]; glow[k] = new string[V][]; bases[k] = new string[V];
                for (int v = 0; v < V; v++)
                {
                    string b = "thing_" + r.Key + "_v" + v.ToString(CultureInfo.InvariantCulture);
                    bases[k][v] = b;
                    int R = roles[k].Length;
                    lit[k][v] = new string[R]; hue[k][v] = new string[R];
                    seam[k][v] = new string[R]; glow[k][v] = new string[R];
                    for (int i = 0; i < R; i++)
                    {
                        string s = b + "_" + roles[k][i];
                        lit[k][v][i] = s; hue[k][v][i] = s + "_hue";
                        seam[k][v][i] = s + "_seam"; glow[k][v][i] = s + "_glow";
                    }
                }
            }
            _roles = roles; _leg = leg; _hue = hue; _seam = seam; _glow = glow;
            _base = bases; _lit = lit;
        }

        // ------------------------------ variants ------------------------------

        /// <summary>Is this class one the view draws?</summary>
        public static bool Drawable(int recipe) { return recipe >= 0 && recipe < N_DRAWN && recipe < CraftRecipes.ALL.Length; }

        /// <summary>The chosen variant index; one outside the class's count draws
        /// variant 0.</summary>
        static int Var(int recipe, int variant)
        {
            Names();
            string[][] r = _lit[recipe];
            // Out-of-range variants quietly draw variant 0 instead of failing, so callers may pass
            // any stored value.
            return variant < 0 || variant >= r.Length ? 0 : variant;
        }

        /// <summary>The class's part count (0 for an unknown class).</summary>
        public static int PartCount(int recipe)
        {
            if (!Drawable(recipe)) return 0;
            Names();
            return _roles[recipe].Length;
        }

        /// <summary>One part's lit piece: the variant's, else variant 0's.
        /// usedVariant = the variant it came from.</summary>
        public static KitMeshData PartPiece(int recipe, int variant, int p, out int usedVariant)
        {
            usedVariant = 0;
            if (!Drawable(recipe)) return null;
            Names();
            int vi = Var(recipe, variant);
            string[] names = _lit[recipe][vi];
            if (p < 0 || p >= names.Length) return null;
            KitMeshData m = Piece(names[p]);
            // usedVariant reports the source only when the chosen variant's own piece exists; in
            // the variant-0 fallback it stays 0.
            if (m != null) { usedVariant = vi; return m; }
            if (vi != 0)
            {
                m = Piece(_lit[recipe][0][p]);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>One part's twin layer (T_HUE / T_SEAM, anything else the glow) of its
        /// variant; null where the kit lacks it or on an unknown class.</summary>
        public static KitMeshData Twin(int recipe, int variant, int p, int twin)
        {
            if (!Drawable(recipe)) return null;
            Names();
            int vi = Var(recipe, variant);
            // Any twin code other than T_HUE or T_SEAM, including 0 or a bad value, selects the
            // glow names.
            string[][][] arr = twin == T_HUE ? _hue : twin == T_SEAM ? _seam : _glow;
            string[] names = arr[recipe][vi];
            if (p < 0 || p >= names.Length) return null;
            return Piece(names[p]);
        }

        /// <summary>Is this part a leg or a post? Unknown → false.</summary>
        public static bool IsLeg(int recipe, int p)
        {
            if (!Drawable(recipe)) return false;
            Names();
            bool[] ls = _leg[recipe];
            return p >= 0 && p < ls.Length && ls[p];
        }

        /// <summary>The variant's base name (null on an unknown class).</summary>
        public static string BaseName(int recipe, int variant)
        {
            if (!Drawable(recipe)) return null;
            Names();
            return _base[recipe][Var(recipe, variant)];
        }

        /// <summary>One part's lit name (null on an unknown class / a bad index).</summary>
        public static string PartName(int recipe, int variant, int p)
        {
            if (!Drawable(recipe)) return null;
            Names();
            string[] a = _lit[recipe][Var(recipe, variant)];
            return p < 0 || p >= a.Length ? null : a[p];
        }

        // ------------------------------ the self-check ------------------------------

        /// <summary>Check mode: the role table against the Core's part counts, and the
        /// kit against every expected piece name. Null when they agree; otherwise a
        /// summary with the first disagreement.</summary>
        public static string CheckTable(out int missing, out int expected)
        {
            missing = 0; expected = 0;
            Names();
            KitSet k = Kit;
            string first = null;
            int bad = 0;
            for (int key = 0; key < N_DRAWN && key < CraftRecipes.ALL.Length; key++)
            {
                RecipeSpec r = CraftRecipes.ALL[key];
                // ++bad sits inside the condition so it counts every mismatch, while first keeps
                // only the earliest message.
                if (r.Parts.Length != _roles[key].Length && ++bad != 0 && first == null)
                    first = "recipe " + r.Key + ": the Core has " + r.Parts.Length
                          + " parts, the view's table " + _roles[key].Length;
                for (int v = 0; v < _lit[key].Length; v++)
                    for (int p = 0; p < _lit[key][v].Length; p++)
                    {
                        expected++;
                        // With no kit bound every piece counts as missing, but no name is recorded
                        // as first, so the message can end with "first: " and nothing after it.
                        if (Piece(_lit[key][v][p]) == null)
                        {
                            missing++;
                            if (first == null && k != null) first = "the kit lacks " + _lit[key][v][p];
                        }
                    }
            }
            return bad == 0 && missing == 0 ? null
                 : (bad > 0 ? bad + " recipe(s) disagree with the Core's table; " : "")
                 + (missing > 0 ? missing + " / " + expected + " thing pieces missing; " : "")
                 + "first: " + first;
        }

        // ------------------------------ the arrangement ------------------------------

        /// <summary>The extra turn a thing gets by class and place: 4 for classes 2 and
        /// 13; in the yard 8, except 0 for classes 6, 7, 9 and 11; elsewhere 0.</summary>
        public static int Turn(int recipe, int place)
        {
            // Classes 2 and 13 take their fixed turn everywhere, ahead of the yard rule.
            if (recipe == 2 || recipe == 13) return 4;
            if (!CraftRecipes.IsYard(place)) return 0;
            switch (recipe)
            {
                case 6: case 7: case 9: case 11: return 0;
                default: return 8;
            }
        }

        /// <summary>A thing's compass direction: its rotation plus its Turn.</summary>
        public static int FrameDir(int recipe, int place, int rot) { return Hearth.Dir(rot + Turn(recipe, place)); }

        /// <summary>The home frame at (ux,uy) facing dir.</summary>
        public static HomeFrame FrameAt(ValeWorld W, ValeMath.Terrain T, double ux, double uy, int dir)
        { return HomeFrame.Of(W, T, ux, uy, 1, dir); }

        /// <summary>The turn in radians from the home's door to the thing's direction.</summary>
        public static double TurnIn(int homeDoor, int thingDir)
        {
            // Directions are sixteenths of a turn, so one step is π/8; e.g. door 0 and thing 4
            // give π/2.
            return (Hearth.Dir(thingDir) - Hearth.Dir(homeDoor)) * Math.PI / 8;
        }

        // ------------------------------ the radii ------------------------------

        /// <summary>The variant's horizontal reach: the widest extent of its parts (at
        /// least SWING_PUSHED), plus a lift. Cached per variant.</summary>
        public static float Radius(int recipe, int variant)
        {
            if (!Drawable(recipe)) return 1;
            if (_radius == null) _radius = new float[N_DRAWN][];
            // Each class's row is sized by its variant count on first use and cleared only on bind
            // or unbind.
            float[] rs = _radius[recipe] ?? (_radius[recipe] = new float[System.Math.Max(1,
                CraftRecipes.ALL[recipe].Variants)]);
            int vi = Var(recipe, variant);
            if (vi >= rs.Length) vi = 0;
            // A zero entry means not yet measured; a result is always at least SWING_PUSHED + 0.3,
            // so it never looks unmeasured again.
            if (rs[vi] > 0) return rs[vi];
            float m = SWING_PUSHED;
            int n = PartCount(recipe);
            for (int p = 0; p < n; p++)
            {
                int u;
                KitMeshData k = PartPiece(recipe, vi, p, out u);
                if (k == null) continue;
                // Only the largest absolute x or z counts, so the reach is a square half-width
                // about the kit origin; e.g. x −0.9..0.7 and z −0.4..1.1 give 1.1, and then 1.4.
                m = Mathf.Max(m, Mathf.Max(Mathf.Max(Mathf.Abs(k.MinX), Mathf.Abs(k.MaxX)),
                    Mathf.Max(Mathf.Abs(k.MinZ), Mathf.Abs(k.MaxZ))));
            }
            rs[vi] = m + 0.3f;                 // + the lift
            return rs[vi];
        }

        // ------------------------------ the fence ------------------------------

        /// <summary>The fence order for n posts, cached per variant: the posts sorted by
        /// angle around the thing's centre are paired with the fence pieces sorted by
        /// angle around the kit's origin (ties by index). Returns the piece for post p
        /// (p itself when out of range).</summary>
        public static int FencePiece(ValeShared v, int variant, int p, int n)
        {
            int vv = CraftRecipes.ALL[7].Variants;
            // The cache is sized from class 7's variant count alone, whatever variant the caller
            // passes.
            if (vv < 1) vv = 1; if (_fence == null) _fence = new int[vv][];
            int vi = variant >= 0 && variant < vv ? variant : 0;
            // A different post count rebuilds the order for that variant, so alternating counts
            // rebuild it every call.
            if (_fence[vi] == null || _fence[vi].Length != n)
            {
                // A fixed reference thing at the cell centre with no rotation, so the order
                // depends only on the post layout and not on a real fence's place or turn.
                if (_fenceRef == null) _fenceRef = new Thing { Recipe = 7, X = 0.5, Y = 0.5, Rot = 0 };
                var ang = new double[n]; var dfb = new double[n]; var tie = new int[n];
                var key = new double[n]; var slot = new int[n];
                for (int k = 0; k < n; k++)
                {
                    double x, y; Craft.FencePost(v, _fenceRef, k, n, out x, out y);
                    // y is negated to turn the world's y-down grid into the kit's z axis before
                    // the angle is taken.
                    ang[k] = RingAngle(-(y - 0.5), x - 0.5); tie[k] = k;
                    int u; KitMeshData m = PartPiece(7, vi, k, out u);
                    dfb[k] = m != null ? RingAngle((m.MinX + m.MaxX) * .5, (m.MinZ + m.MaxZ) * .5)
                                       : 1e9 + k;
                    slot[k] = k;
                }
                Array.Sort(ang, tie); Array.Sort(dfb, slot);
                var o = new int[n];
                // The i-th post by angle is paired with the i-th piece by angle, so the map is a
                // permutation of 0..n−1.
                for (int p2 = 0; p2 < n; p2++) o[tie[p2]] = slot[p2];
                _fence[vi] = o;
            }
            return p < 0 || p >= _fence[vi].Length ? p : _fence[vi][p];
        }

        static double RingAngle(double x, double z)
        {
            // 0° is +z, and angles then run toward −x; the result is kept in [0, 360).
            double d = Math.Atan2(z, x) * (180 / Math.PI) - 90;
            d %= 360; return d < 0 ? d + 360 : d;
        }

        // ------------------------------ placement ------------------------------

        /// <summary>The translation that seats fence piece k's centre on post p's
        /// position in the home frame.</summary>
        public static M34 FenceAt(ValeShared v, Thing t, int p, int n, HomeFrame F, KitMeshData k)
        {
            double qx, qy, xk, zk;
            Craft.FencePost(v, t, p, n, out qx, out qy);
            F.ToKit(qx, qy, out xk, out zk);
            double sx = (k.MinX + k.MaxX) * .5, sz = (k.MinZ + k.MaxZ) * .5;
            return M34.Translate(xk - sx, 0, zk - sz);
        }

        // ---------------------------- the crook ----------------------------

        /// <summary>A hashed tilt and nudge about the piece's centre, scaled by the knob
        /// and by how untidy the thing is (255 − neat); a short leg is also squashed
        /// toward its top. Identity when the amount is nil or there is no piece.</summary>
        public static M34 Crook(int id, int p, int neat, KitMeshData k, float knob, bool shortLeg)
        {
            // A neat score of 40 or less gives the full knob amount and 255 gives none; e.g. neat
            // 147 gives 108/215 ≈ 0.5.
            double amp = Math.Max(0, Math.Min(1, (255 - neat) / 215d)) * knob;
            if (amp <= .001 || k == null) return M34.Identity();
            uint b0 = (uint)(id * 977 + p * 31 + 11);
            double az = HomeLook.H01(b0, 11U) * Math.PI * 2;
            // The tilt runs from 6° to 12° at the full amount, about a random horizontal axis
            // through the piece's centre.
            double tilt = (.5 + .5 * HomeLook.H01(b0, 13U)) * 12 * Math.PI / 180 * amp;
            double bea = HomeLook.H01(b0, 17U) * Math.PI * 2;
            double mag = .045 * amp * HomeLook.H01(b0, 19U);
            double sx = (k.MinX + k.MaxX) * .5, sy = (k.MinY + k.MaxY) * .5, sz = (k.MinZ + k.MaxZ) * .5;
            M34 d = M34.Translate(sx + Math.Cos(bea) * mag, sy, sz + Math.Sin(bea) * mag)
                       .Mul(M34.TurnAxis(Math.Cos(az), 0, Math.Sin(az), tilt))
                       .Mul(M34.Translate(-sx, -sy, -sz));
            if (shortLeg)
            {
                double f = 1 - .16 * amp;
                double py = k.MaxY;
                // Scales y by f about the piece's top, keeping the top fixed and lifting the foot;
                // at the full amount f is 0.84.
                d = d.Mul(new M34 { A = 1, E = f, I = 1, Ty = py * (1 - f) });
            }
            return d;
        }

        /// <summary>The leg drawn short, picked by a hash of the id among the class's
        /// legs; −1 when the class has none or is the fence.</summary>
        public static int ShortLeg(int id, int recipe)
        {
            int nP = PartCount(recipe), legs = 0;
            for (int p = 0; p < nP; p++) if (IsLeg(recipe, p)) legs++;
            if (legs == 0 || recipe == 7) return -1;
            // The % guards against H01 returning exactly 1, which would otherwise index one past
            // the last leg.
            int rem = (int)(HomeLook.H01((uint)(id * 131 + 5), 23U) * legs) % legs;
            for (int p = 0; p < nP; p++)
                if (IsLeg(recipe, p)) { if (rem == 0) return p; rem--; }
            return -1;
        }

        // ------------------------------ colours ------------------------------

        /// <summary>The light colour of a hue.</summary>
        public static Color HueLight(int hue) { return HomeLook.HueLight(hue); }
        /// <summary>The light colour of a group.</summary>
        public static Color GroupLight(int group) { return HomeLook.GroupLight(group); }
        /// <summary>A slot's code, 0..1, by kind.</summary>
        public static float Code(int slot, int kind) { return HomeLook.Code(slot & 15, 0, kind); }

        // ---- ornaments ----
        /// <summary>The ornament piece names for a group and key
        /// (thing_orn_&lt;group&gt;_&lt;a|b|c&gt; and its twins); indices out of range fall back to 0.</summary>
        public static void OrnNames(int group, int k, out string lit, out string hue,
                                    out string seam, out string glow)
        {
            if (_orn == null)
            {
                int n = Nature.GROUPS.Length;
                _orn = new string[n][]; _ornHue = new string[n][]; _ornSeam = new string[n][]; _ornGlow = new string[n][];
                for (int g = 0; g < n; g++)
                {
                    _orn[g] = new string[3]; _ornHue[g] = new string[3]; _ornSeam[g] = new string[3]; _ornGlow[g] = new string[3];
                    for (int j = 0; j < 3; j++)
                    {
                        string s = "thing_orn_" + Nature.GROUPS[g] + "_" + ORN_KEYS[j];
                        _orn[g][j] = s; _ornHue[g][j] = s + "_hue";
                        _ornSeam[g][j] = s + "_seam"; _ornGlow[g][j] = s + "_glow";
                    }
                }
            }
            int gi = group >= 0 && group < _orn.Length ? group : 0;
            int ki = k >= 0 && k < 3 ? k : 0;
            lit = _orn[gi][ki]; hue = _ornHue[gi][ki]; seam = _ornSeam[gi][ki]; glow = _ornGlow[gi][ki];
        }

        /// <summary>An ornament anchor's pose: translate to the anchor, turn +y onto its
        /// normal (an 'h' anchor stays upright), then a hashed yaw about y.</summary>
        public static M34 OrnPose(CraftKitInfo.Orn a, uint salt)
        {
            double nx = a.Nx, ny = a.Ny, nz = a.Nz;
            if (a.Tag == 'h') { nx = 0; ny = 1; nz = 0; }   // a hanging anchor stays upright
            double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // The negated test also catches NaN lengths.
            if (!(nl > 1e-6)) { nx = 0; ny = 1; nz = 0; nl = 1; }   // degenerate → upright
            nx /= nl; ny /= nl; nz /= nl;
            // the shortest turn of +y onto the normal: axis (nz, 0, −nx), angle
            // atan2(|axis|, ny); an antiparallel normal turns π about +x.
            double ax = nz, az = -nx;
            double ln = Math.Sqrt(ax * ax + az * az);
            double ang = Math.Atan2(ln, ny);
            M34 r = ln > 1e-6 ? M34.TurnAxis(ax / ln, 0, az / ln, ang)
                : (ny > 0 ? M34.Identity() : M34.TurnAxis(1, 0, 0, Math.PI));
            double draw2 = HomeLook.H01(salt, 29U);              // the hashed yaw
            double yaw = draw2 * Math.PI * 2;
            return M34.Translate(a.X, a.Y, a.Z).Mul(r).Mul(M34.TurnY(yaw));
        }

        /// <summary>The lamp's light point per variant: the catalogue's lamp_light row for
        /// the variant's base name when present, else just above the centre of the lamp's
        /// part 3, else a fixed height. Cached.</summary>
        public static Vector3 LampLightAt(int variant)
        {
            int V = System.Math.Max(1, CraftRecipes.ALL[5].Variants);
            if (_lampAt == null)
            {
                _lampAt = new Vector3[V];
                // NaN in x marks an unfilled entry, since a real light point may be all zeros.
                for (int v = 0; v < V; v++) _lampAt[v] = new Vector3(float.NaN, 0, 0);
            }
            int vi = variant >= 0 && variant < V ? variant : 0;
            if (!float.IsNaN(_lampAt[vi].x)) return _lampAt[vi];
            // the catalogue's row first
            CraftKitInfo inf = Info;
            // The lookup keys on variant vi's own base name, so a catalogue row for variant 0 does
            // not cover other variants.
            if (inf != null && inf.LampLight.TryGetValue(BaseName(5, vi), out Vector3 at))
            { _lampAt[vi] = at; return at; }
            // else from the lamp's own piece
            int n; KitMeshData lamp = PartPiece(5, vi, 3, out n);
            _lampAt[vi] = lamp != null ? new Vector3((lamp.MinX + lamp.MaxX) * .5f, lamp.MaxY + .2f,
                                                     (lamp.MinZ + lamp.MaxZ) * .5f)
                        : new Vector3(0, 1.6f, 0);
            return _lampAt[vi];
        }

        // ------------------------------ the yard's motion ------------------------------

        /// <summary>± amp over the swing period.</summary>
        public static float SwingAngle(double t, float amp)
        {
            return amp * (float)Math.Sin(2 * Math.PI * t / SWING_PERIOD);
        }

        /// <summary>The yard kite's pose: down the wind, on a string that grows longer
        /// and higher with the wind's strength, swaying and bobbing over time, and facing
        /// away from the paws.</summary>
        public static void KitePose(Vector3 paws, double t, WeatherNow now, float knob,
                                    int salt, out Vector3 pos, out Quaternion rot)
        {
            // Flipping y turns the world's y-down wind into the render's z direction.
            double dx = now.WindDx, dy = -now.WindDy;   // y-down → render z-up
            double mag = Math.Sqrt(dx * dx + dy * dy);
            // No wind falls back to a fixed unit direction, so the kite still has a way to point.
            if (!(mag > 1e-6)) { dx = .8; dy = -.6; mag = 1; }
            dx /= mag; dy /= mag;
            double amt = Math.Max(0, Math.Min(1, now.Wind / 255d));
            double ph2 = salt * .731;
            double ln = (9 + 5 * amt) * knob;           // string length
            // The string's rise runs from 38° to 56° with wind, ±5° over time.
            double lift = (38 + 18 * amt + 5 * Math.Sin(.61 * t + ph2)) * Math.PI / 180;
            double off = (14 * Math.PI / 180) * Math.Sin(.37 * t + ph2 * .7);   // ±14°
            // sway the wind direction by off
            double cs = Math.Cos(off), sn = Math.Sin(off);
            double dxr = dx * cs - dy * sn, dyr = dx * sn + dy * cs;
            Vector3 unit = new Vector3((float)(dxr * Math.Cos(lift)), (float)Math.Sin(lift),
                                       (float)(dyr * Math.Cos(lift)));
            // The bob is added after the string, so the kite's distance from the paws is not held
            // at ln.
            pos = paws + unit * (float)ln + Vector3.up * (float)(0.4 * Math.Sin(1.7 * t + ph2));   // the bob
            Vector3 toPaws = pos - paws;
            if (toPaws.sqrMagnitude < 1e-6f) toPaws = Vector3.up;
            // LookRotation along pos − paws turns the kite to face away from the paws, then adds a
            // roll of ±8°.
            rot = Quaternion.LookRotation(toPaws.normalized, Vector3.up)
                * Quaternion.AngleAxis(8f * (float)Math.Sin(1.3 * t + ph2), Vector3.forward);
        }

        // The roles per drawn class: role:count pairs in arrival order; a count above 1
        // numbers the role.
        static readonly string[] ROLE_TABLE = {
            "cup:1", "stone:3", "stone:5", "rim:1,strip:2,handle:1", "leg:4,top:1",
            "leg:3,crystal:1", "stone:6", "post:8", "frame:3,roof:2,base:2",
            "post:2,beam:1,awning:3", "box:3,flower:1", "stone:5", "weave:4",
            "strand:2,seat:2", "deck:1,brace:1", "sail:1,spar:1,tail:1",
            "post:1,board:1,glyph:1", "bar:1,shell:2", "post:1,bar:1,feather:1",
            "post:1,bloom:2"
        };
        /// <summary>
        /// The three ornament keys; any other key index reads as "a".
        /// </summary>
        static readonly string[] ORN_KEYS = { "a", "b", "c" };
    }
}
