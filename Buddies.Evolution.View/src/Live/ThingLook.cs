/*
 * Maps crafted things and their ornaments onto named meshes of a bound kit, and computes the
 * transforms and poses used to draw them. Bind or Unbind sets the shared kit and sidecar info and
 * clears the caches derived from them. Piece names are built lazily once from ROLE_TABLE and the
 * recipe list, and every lookup clamps recipe, variant and piece indices before asking the kit.
 * Placement helpers derive frames, radii, lamp positions, the fence post mapping and seeded
 * crooked poses. CraftKitInfo parses the kit's text sidecar of anchors, reference numbers, lamp
 * lights and ornament anchors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using K = Buddies.Habitat.Kit.ValeMath;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    public static class ThingLook
    {
        /// <summary>
        /// Every lookup here reads this set; while it is null, Piece returns null and Drawn is
        /// false.
        /// </summary>
        public static KitSet Kit;
        public static CraftKitInfo Info;
        /// <summary>
        /// Changes on every Bind and Unbind, so a saved stamp that no longer matches marks data
        /// taken from the previous kit.
        /// </summary>
        public static int BindStamp;

        /// <summary>
        /// These knob values are read from UiLayout on each access; nothing in this class caches
        /// them.
        /// </summary>
        public static bool KnobOn { get { return UiLayout.KB(UiSchema.ValeCraft); } }
        public static float KWonky { get { return UiLayout.K(UiSchema.ValeCraftWonky); } }
        public static float KLamps { get { return UiLayout.K(UiSchema.ValeCraftLamps); } }
        public static float KKite { get { return UiLayout.K(UiSchema.ValeCraftKite); } }
        public static float KSwing { get { return UiLayout.K(UiSchema.ValeCraftSwing); } }
        public static float KWire { get { return UiLayout.K(UiSchema.ValeCraftWire); } }
        public static float KGlow { get { return UiLayout.K(UiSchema.ValeCraftGlow); } }
        public static bool KOrnaments { get { return UiLayout.KB(UiSchema.ValeCraftOrnaments); } }

        /// <summary>
        /// Clears the fence, lamp and radius caches because each is measured from the kit's meshes
        /// or info. The name tables stay, since they depend only on the recipe list.
        /// </summary>
        public static void Bind(KitSet kit, CraftKitInfo info)
        {
            Kit = kit;
            Info = info;
            BindStamp++;
            _fence = null;
            _lampAt = null;
            _radius = null;
        }

        /// <summary>
        /// Bumps the stamp and clears the same caches as Bind, so nothing measured from the old kit
        /// survives.
        /// </summary>
        public static void Unbind()
        {
            Kit = null;
            Info = null;
            BindStamp++;
            _fence = null;
            _lampAt = null;
            _radius = null;
        }

        // A kit is bound and the knob is on.
        public static bool Drawn { get { return Kit != null && KnobOn; } }

        /// <summary>
        /// Reading Kit once into a local keeps the null check and the lookup on the same set.
        /// </summary>
        public static KitMeshData Piece(string name)
        {
            KitSet k = Kit;
            return k != null && name != null ? k.Get(name) : null;
        }

        private static string[][] _roles;           // [recipe] piece role names (= geom suffixes)
        private static bool[][] _leg;               // [recipe][piece]
        private static string[][][] _lit;           // [recipe][variant][piece]
        private static string[][][] _hue;           // <geom>_hue
        private static string[][][] _seam;          // <geom>_seam
        private static string[][][] _glow;          // <geom>_glow
        private static string[][] _base;            // [recipe][variant] base name
        /// <summary>
        /// Selectors for Twin; any value other than T_SEAM or T_HUE picks the glow twin.
        /// </summary>
        public const int T_HUE = 1;
        public const int T_SEAM = 2;
        public const int T_GLOW = 3;

        /// <summary>
        /// Filled lazily per recipe and variant by Radius; a zero entry means the radius is not yet
        /// measured.
        /// </summary>
        private static float[][] _radius;
        /// <summary>
        /// Only recipes below this index get names; ROLE_TABLE holds one entry for each of these 20
        /// indices.
        /// </summary>
        public const int N_DRAWN = 20;

        private static void Names()
        {
            // _lit is assigned last, so a non-null _lit means every other table is already in
            // place.
            if (_lit != null) { return; }
            int n = Math.Min(N_DRAWN, CraftRecipes.ALL.Length);
            string[][] roles = new string[n][];
            bool[][] leg = new bool[n][];
            string[][][] lit = new string[n][][];
            string[][][] hu = new string[n][][];
            string[][][] se = new string[n][][];
            string[][][] gl = new string[n][][];
            string[][] bs = new string[n][];
            for (int r = 0; r < n; r++)
            {
                RecipeSpec sp = CraftRecipes.ALL[r];
                var list = new List<string>(8);
                var ls = new List<bool>(8);
                // Each term is role:count. For example, "leg:4,top:1" yields leg0, leg1, leg2,
                // leg3 and top; a count of 1 keeps the bare role name.
                foreach (string term in ROLE_TABLE[r].Split(','))
                {
                    int c = term.IndexOf(':');
                    string role = term.Substring(0, c);
                    int cnt = int.Parse(term.Substring(c + 1), CultureInfo.InvariantCulture);
                    for (int j = 0; j < cnt; j++)
                    {
                        list.Add(cnt > 1 ? role + j.ToString(CultureInfo.InvariantCulture) : role);
                        // Parts named leg or post are flagged for IsLeg and ShortLeg.
                        ls.Add(role == "leg" || role == "post");
                    }
                }
                roles[r] = list.ToArray();
                leg[r] = ls.ToArray();
                // A recipe that reports zero variants still gets one, so variant 0 always exists
                // for fallback.
                int nv = Math.Max(1, sp.Variants);
                var per = new string[nv][];
                var ph = new string[nv][];
                var ps = new string[nv][];
                var pg = new string[nv][];
                bs[r] = new string[nv];
                for (int v = 0; v < nv; v++)
                {
                    // Names run thing_<key>_v<variant>, then _<role> for each piece, then _hue,
                    // _seam or _glow for each recolor twin. For example, piece top of variant 1 is
                    // thing_<key>_v1_top_glow for its glow twin.
                    string b = "thing_" + sp.Key + "_v" + v.ToString(CultureInfo.InvariantCulture);
                    bs[r][v] = b;
                    int np = list.Count;
                    per[v] = new string[np];
                    ph[v] = new string[np];
                    ps[v] = new string[np];
                    pg[v] = new string[np];
                    for (int p = 0; p < np; p++)
                    {
                        string nm = b + "_" + list[p];
                        per[v][p] = nm;
                        ph[v][p] = nm + "_hue";
                        ps[v][p] = nm + "_seam";
                        pg[v][p] = nm + "_glow";
                    }
                }
                lit[r] = per; hu[r] = ph; se[r] = ps; gl[r] = pg;
            }
            _roles = roles;
            _leg = leg; _hue = hu; _seam = se; _glow = gl; _base = bs; _lit = lit;
        }

        /// <summary>
        /// Guards every public lookup below; recipes past N_DRAWN or past the recipe list have no
        /// names.
        /// </summary>
        public static bool Drawable(int recipe)
        {
            return recipe >= 0 && recipe < N_DRAWN && recipe < CraftRecipes.ALL.Length;
        }

        /// <summary>
        /// Out-of-range variants fall back to 0. Callers check Drawable first, because recipe
        /// indexes _lit without a bounds check here.
        /// </summary>
        private static int Var(int recipe, int variant)
        {
            Names();
            var per = _lit[recipe];
            return variant >= 0 && variant < per.Length ? variant : 0;
        }

        public static int PartCount(int recipe)
        {
            if (!Drawable(recipe)) { return 0; }
            Names();
            return _roles[recipe].Length;
        }

        // Piece p of the variant's mesh, falling back to the base piece, then
        // null. usedVariant says which the returned piece came from.
        public static KitMeshData PartPiece(
            int recipe, int variant, int p, out int usedVariant)
        {
            // usedVariant stays 0 both when the piece comes from the base-variant fallback and
            // when nothing is found.
            usedVariant = 0;
            if (!Drawable(recipe)) { return null; }
            Names();
            int v = Var(recipe, variant);
            string[] per = _lit[recipe][v];
            if (p < 0 || p >= per.Length) { return null; }
            KitMeshData m = Piece(per[p]);
            if (m != null) { usedVariant = v; return m; }
            // Only a non-zero variant retries variant 0; variant 0 itself has no further fallback.
            if (v != 0)
            {
                m = Piece(_lit[recipe][0][p]);
                if (m != null) { return m; }
            }
            return null;
        }

        // The recolor twin of piece p in the variant's geometry: the seam or
        // hue piece when asked for, the glow piece otherwise.
        public static KitMeshData Twin(int recipe, int variant, int p, int twin)
        {
            if (!Drawable(recipe)) { return null; }
            Names();
            int v = Var(recipe, variant);
            string[] per = twin == T_SEAM ? _seam[recipe][v]
                : twin == T_HUE ? _hue[recipe][v] : _glow[recipe][v];
            if (p < 0 || p >= per.Length) { return null; }
            return Piece(per[p]);
        }

        public static bool IsLeg(int recipe, int p)
        {
            if (!Drawable(recipe)) { return false; }
            Names();
            bool[] l = _leg[recipe];
            return p >= 0 && p < l.Length && l[p];
        }

        public static string BaseName(int recipe, int variant)
        {
            if (!Drawable(recipe)) { return null; }
            Names();
            return _base[recipe][Var(recipe, variant)];
        }

        public static string PartName(int recipe, int variant, int p)
        {
            if (!Drawable(recipe)) { return null; }
            Names();
            string[] per = _lit[recipe][Var(recipe, variant)];
            return p >= 0 && p < per.Length ? per[p] : null;
        }

        /// <summary>
        /// Compares each drawn recipe's expanded part count with the Core's RecipeSpec.Parts, and
        /// probes every piece name of every variant in the kit. Returns null when all counts agree
        /// and all pieces are present; otherwise it returns a summary with the counts and the first
        /// problem found. With no kit bound, every piece counts as missing, but a lacking piece is
        /// only named while a kit is bound.
        /// </summary>
        public static string CheckTable(out int missing, out int expected)
        {
            missing = 0;
            expected = 0;
            Names();
            string first = null;
            int bad = 0;
            for (int r = 0; r < N_DRAWN && r < CraftRecipes.ALL.Length; r++)
            {
                RecipeSpec sp = CraftRecipes.ALL[r];
                if (sp.Parts.Length != _roles[r].Length)
                {
                    bad++;
                    if (first == null) { first = "recipe " + sp.Key + ": the Core has " + sp.Parts.Length + " parts, the view's table " + _roles[r].Length; }
                }
                for (int v = 0; v < _lit[r].Length; v++)
                {
                    for (int p = 0; p < _lit[r][v].Length; p++)
                    {
                        expected++;
                        if (Piece(_lit[r][v][p]) == null)
                        {
                            missing++;
                            if (first == null && Kit != null) { first = "the kit lacks " + _lit[r][v][p]; }
                        }
                    }
                }
            }
            return bad == 0 && missing == 0 ? null
                : (bad > 0 ? bad + " recipe(s) disagree with the Core's table; " : "")
                  + (missing > 0 ? missing + " / " + expected + " thing pieces missing; " : "")
                  + "first: " + first;
        }

        /// <summary>
        /// Returns an extra turn in direction steps; TurnIn treats one step as pi/8, so 4 is a
        /// quarter turn and 8 is a half turn. Recipes 2 and 13 always take 4. In a yard place,
        /// every other recipe takes 8 except 6, 7, 9 and 11, which take 0, as does any recipe in a
        /// non-yard place.
        /// </summary>
        public static int Turn(int recipe, int place)
        {
            if (recipe == 2 || recipe == 13) { return 4; }
            if (CraftRecipes.IsYard(place))
            {
                switch (recipe)
                {
                    case 6: case 7: case 9: case 11: return 0;
                    default: return 8;
                }
            }
            return 0;
        }

        // The frame direction of a thing's placement: its turn plus the
        // placement's rotation.
        public static int FrameDir(int recipe, int place, int rot)
        {
            return Hearth.Dir(rot + Turn(recipe, place));
        }

        /// <summary>
        /// Builds the placement frame at (ux, uy) with a fixed scale of 1.0 for the given
        /// direction.
        /// </summary>
        public static HomeFrame FrameAt(ValeWorld W, K.Terrain T, double ux, double uy, int dir)
        {
            return HomeFrame.Of(W, T, ux, uy, 1.0, dir);
        }

        // The yaw between a home placement's door and the frame of a piece it
        // carries.
        public static double TurnIn(int homeDoor, int thingDir)
        {
            // Example: thingDir 6 and homeDoor 2 give 4 steps, and 4 * pi/8 = pi/2, a quarter
            // turn.
            return (Hearth.Dir(thingDir) - Hearth.Dir(homeDoor)) * (Math.PI / 8.0);
        }

        // The reach of a thing's pieces in the ground plane, with a margin.
        public static float Radius(int recipe, int variant)
        {
            // An undrawable recipe reports a radius of 1.
            if (!Drawable(recipe)) { return 1f; }
            if (_radius == null) { _radius = new float[N_DRAWN][]; }
            // Each recipe's row is sized to its variant count the first time that recipe is asked
            // for.
            float[] per = _radius[recipe]
                ?? (_radius[recipe] = new float[Math.Max(1, CraftRecipes.ALL[recipe].Variants)]);
            int v = Var(recipe, variant);
            if (v >= per.Length) { v = 0; }
            if (per[v] > 0f) { return per[v]; }
            // Starts at 0.6 so that small or missing pieces still get a floor. For example, pieces
            // reaching 1.2 on any X or Z extent give 1.2 + 0.3 = 1.5, and no pieces at all give
            // 0.6 + 0.3 = 0.9.
            float r = 0.6f;
            int n = PartCount(recipe);
            for (int p = 0; p < n; p++)
            {
                int usedV;
                // A missing variant piece is measured from its base-variant fallback, the same
                // piece that drawing uses.
                KitMeshData m = PartPiece(recipe, v, p, out usedV);
                if (m != null)
                {
                    r = Mathf.Max(r, Mathf.Max(Mathf.Max(Mathf.Abs(m.MinX), Mathf.Abs(m.MaxX)),
                        Mathf.Max(Mathf.Abs(m.MinZ), Mathf.Abs(m.MaxZ))));
                }
            }
            per[v] = r + 0.3f;
            return per[v];
        }

        /// <summary>
        /// Serves recipe 5 only; its table entry leg:3,crystal:1 makes piece 3 the crystal.
        /// </summary>
        public static Vector3 LampLightAt(int variant)
        {
            int nv = Math.Max(1, CraftRecipes.ALL[5].Variants);
            // A NaN x marks a slot not yet resolved; the array is dropped on each Bind or Unbind
            // and rebuilt here.
            if (_lampAt == null)
            {
                _lampAt = new Vector3[nv];
                for (int v0 = 0; v0 < nv; v0++) { _lampAt[v0] = new Vector3(float.NaN, 0f, 0f); }
            }
            int v = variant >= 0 && variant < nv ? variant : 0;
            if (!float.IsNaN(_lampAt[v].x)) { return _lampAt[v]; }
            CraftKitInfo info = Info;
            Vector3 a;
            // The sidecar's REF lamp_light entry for the variant's base name wins over any point
            // measured from the mesh.
            if (info != null && info.LampLight.TryGetValue(BaseName(5, v), out a))
            { _lampAt[v] = a; return a; }
            int usedV;
            KitMeshData f = PartPiece(5, v, 3, out usedV);
            // Otherwise the light sits 0.2 above the crystal's top at its XZ center, or at (0,
            // 1.6, 0) when the crystal is missing.
            a = f != null ? new Vector3((f.MinX + f.MaxX) * 0.5f,
                f.MaxY + 0.2f, (f.MinZ + f.MaxZ) * 0.5f) : new Vector3(0f, 1.6f, 0f);
            _lampAt[v] = a;
            return a;
        }

        // Fence: each post slot is matched to the mesh piece at the same rank
        // when both sides are sorted by their angle around the center.
        private static int[][] _fence;
        /// <summary>
        /// A fence (recipe 7) centered at (0.5, 0.5) with no rotation, used only to lay out the
        /// post slots and take their angles.
        /// </summary>
        private static Thing _fenceRef;

        /// <summary>
        /// Returns the mesh piece index to draw for post slot p of n. The map is cached per variant
        /// and rebuilt when n changes; a p outside the map maps to itself.
        /// </summary>
        public static int FencePiece(ValeShared v, int variant, int p, int n)
        {
            int nv = Math.Max(1, CraftRecipes.ALL[7].Variants);
            if (_fence == null) { _fence = new int[nv][]; }
            int var = variant >= 0 && variant < nv ? variant : 0;
            if (_fence[var] == null || _fence[var].Length != n)
            {
                if (_fenceRef == null)
                {
                    _fenceRef = new Thing { Recipe = 7, X = 0.5, Y = 0.5, Rot = 0 };
                }
                double[] ang = new double[n];
                double[] mang = new double[n];
                int[] sl = new int[n];
                int[] pc = new int[n];
                for (int k = 0; k < n; k++)
                {
                    double rx, ry;
                    Craft.FencePost(v, _fenceRef, k, n, out rx, out ry);
                    // The slot angle comes from the post's offset from the center, passed as (-(ry
                    // - 0.5), rx - 0.5); the piece angles come from their XZ bounding centers.
                    ang[k] = RingAngle(-(ry - 0.5), rx - 0.5);
                    sl[k] = k;
                    KitMeshData m = PartPiece(7, var, k, out _);
                    mang[k] = m != null
                        ? RingAngle((m.MinX + m.MaxX) * 0.5, (m.MinZ + m.MaxZ) * 0.5)
                        : 1e9 + k;
                    pc[k] = k;
                }
                // Sorting each angle array carries its index array along, so the k-th lowest slot
                // maps to the k-th lowest piece. For example, with n = 8, the slot with the
                // smallest angle draws the piece with the smallest angle.
                Array.Sort(ang, sl);
                Array.Sort(mang, pc);
                var map = new int[n];
                for (int k = 0; k < n; k++) { map[sl[k]] = pc[k]; }
                _fence[var] = map;
            }
            return p >= 0 && p < _fence[var].Length ? _fence[var][p] : p;
        }

        /// <summary>
        /// Gives degrees in [0, 360), with 0 along +z: (0, 1) gives 0, (-1, 0) gives 90, and (1, 0)
        /// gives -90 wrapped to 270.
        /// </summary>
        private static double RingAngle(double x, double z)
        {
            double a = Math.Atan2(z, x) * (180.0 / Math.PI) - 90.0;
            a %= 360.0;
            return a < 0 ? a + 360.0 : a;
        }

        /// <summary>
        /// Shifts piece k so that its XZ bounding center lands on post p's position in kit space;
        /// there is no rotation and no vertical shift.
        /// </summary>
        public static M34 FenceAt(ValeShared v, Thing t, int p, int n, HomeFrame F,
            KitMeshData k)
        {
            double fx, fy;
            Craft.FencePost(v, t, p, n, out fx, out fy);
            double ux, uy;
            F.ToKit(fx, fy, out ux, out uy);
            double ax = (k.MinX + k.MaxX) * 0.5;
            double az = (k.MinZ + k.MaxZ) * 0.5;
            return M34.Translate(ux - ax, 0.0, uy - az);
        }

        // The crook: a piece leans about its center by a seeded heading and
        // amount, scaled by how untidy the thing is and by the knob, and its
        // center may slip a little. A short leg is also squashed from its top.
        // Zero motion at rest; a missing piece gets the identity.
        public static M34 Crook(int id, int p, int neat, KitMeshData k, float knob, bool shortLeg)
        {
            // Untidiness ramps from 0 at neat 255 to 1 at neat 40, clamped, then is multiplied by
            // the knob. For example, neat 147.5 with knob 1 gives 0.5.
            double on = Math.Max(0.0, Math.Min(1.0, (255.0 - neat) / 215.0)) * knob;
            if (on <= 0.001 || k == null) { return M34.Identity(); }
            // The seed mixes id and piece index, so each piece of each thing leans its own way and
            // keeps it from frame to frame.
            uint seed = (uint)(id * 977 + p * 31 + 11);
            double heading = HomeLook.H01(seed, 11) * Math.PI * 2;
            // At full on, the lean is 6 to 12 degrees and the center slips up to 0.045 in a seeded
            // direction; both shrink with on.
            double amt = (0.5 + 0.5 * HomeLook.H01(seed, 13)) * 12.0
                           * (Math.PI / 180.0) * on;
            double spread = HomeLook.H01(seed, 17) * Math.PI * 2;
            double reach = 0.045 * on * HomeLook.H01(seed, 19);
            double fx = (k.MinX + k.MaxX) * 0.5;
            double fy = (k.MinY + k.MaxY) * 0.5;
            double fz = (k.MinZ + k.MaxZ) * 0.5;
            // Rotates about the piece's bounding center on a horizontal axis at the seeded
            // heading, then adds the slip in the ground plane.
            M34 m = M34.Translate(fx + Math.Cos(spread) * reach, fy,
                fz + Math.Sin(spread) * reach)
                .Mul(M34.TurnAxis(Math.Cos(heading), 0.0, Math.Sin(heading), amt))
                                   .Mul(M34.Translate(-fx, -fy, -fz));
            if (shortLeg)
            {
                // s = 1 - 0.16 * on, so on = 1 gives 0.84. Setting Ty to MaxY * (1 - s) keeps the
                // top in place: 0.84 * MaxY + 0.16 * MaxY = MaxY.
                double s = 1.0 - 0.16 * on;
                double ty = k.MaxY;
                m = m.Mul(new M34 { A = 1, E = s, I = 1, Ty = ty * (1.0 - s) });
            }
            return m;
        }

        // Which leg runs short for a placement: one of the recipe's legs,
        // picked per thing.
        public static int ShortLeg(int id, int recipe)
        {
            // Counts the leg-flagged parts, then returns the seeded one in piece order. For
            // example, 4 legs and a hash of 0.6 give want 2, the third leg. The % legs keeps want
            // below legs even if the product reaches legs.
            int n = PartCount(recipe);
            int legs = 0;
            for (int p = 0; p < n; p++) { if (IsLeg(recipe, p)) { legs++; } }
            if (legs == 0 || recipe == 7) { return -1; } // the fence has no short leg
            int want = (int)(HomeLook.H01((uint)(id * 131 + 5), 23) * legs) % legs;
            for (int p = 0; p < n; p++)
            {
                if (IsLeg(recipe, p)) { if (want == 0) { return p; } want--; }
            }
            return -1;
        }

        public static Color HueLight(int hue) { return HomeLook.HueLight(hue); }
        public static Color GroupLight(int group) { return HomeLook.GroupLight(group); }

        /// <summary>
        /// Only the low four bits of slot are used, so slots 0 and 16 give the same code.
        /// </summary>
        public static float Code(int slot, int kind) { return HomeLook.Code(slot & 15, 0, kind); }

        private static string[][] _orn;
        private static string[][] _ornHue;
        private static string[][] _ornSeam;
        private static string[][] _ornGlow;

        /// <summary>
        /// On the first call, builds names for every group and the three keys a, b and c. An
        /// out-of-range group or k falls back to 0.
        /// </summary>
        public static void OrnNames(int group, int k, out string lit, out string hue,
            out string seam, out string glow)
        {
            if (_orn == null)
            {
                int g = Nature.GROUPS.Length;
                _orn = new string[g][];
                _ornHue = new string[g][];
                _ornSeam = new string[g][];
                _ornGlow = new string[g][];
                for (int gi = 0; gi < g; gi++)
                {
                    _orn[gi] = new string[3];
                    _ornHue[gi] = new string[3];
                    _ornSeam[gi] = new string[3];
                    _ornGlow[gi] = new string[3];
                    for (int j = 0; j < 3; j++)
                    {
                        string b = "thing_orn_" + Nature.GROUPS[gi] + "_" + ORN_KEYS[j];
                        _orn[gi][j] = b;
                        _ornHue[gi][j] = b + "_hue";
                        _ornSeam[gi][j] = b + "_seam";
                        _ornGlow[gi][j] = b + "_glow";
                    }
                }
            }
            int gr = group >= 0 && group < _orn.Length ? group : 0;
            int kk = k >= 0 && k < 3 ? k : 0;
            lit = _orn[gr][kk];
            hue = _ornHue[gr][kk];
            seam = _ornSeam[gr][kk];
            glow = _ornGlow[gr][kk];
        }

        // The anchor pose: up turned onto the anchor's normal (a crown anchor
        // or a degenerate normal stands up), a seeded spin about it, placed at
        // the anchor's offset.
        public static M34 OrnPose(CraftKitInfo.Orn a, uint salt)
        {
            double nx = a.Nx, ny = a.Ny, nz = a.Nz;
            if (a.Tag == 'h') { nx = 0.0; ny = 1.0; nz = 0.0; }
            double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (!(nl > 1e-6)) { nx = 0.0; ny = 1.0; nz = 0.0; nl = 1.0; }
            nx /= nl; ny /= nl; nz /= nl;
            // The tilt axis is up crossed with n, (nz, 0, -nx), and its angle is atan2(axis
            // length, n.y). For example, n = (1, 0, 0) turns 90 degrees about (0, 0, -1).
            double ax = nz, az = -nx;
            double axl = Math.Sqrt(ax * ax + az * az);
            double c = ny;
            M34 rot = axl > 1e-6 ? M34.TurnAxis(ax / axl, 0.0, az / axl, Math.Atan2(axl, c))
                : (c > 0.0 ? M34.Identity() : M34.TurnAxis(1.0, 0.0, 0.0, Math.PI));
            double ph = HomeLook.H01(salt, 29) * Math.PI * 2;
            // The seeded spin about y sits innermost, then the tilt, then the move to the anchor's
            // offset.
            M34 pose = M34.Translate(a.X, a.Y, a.Z).Mul(rot).Mul(M34.TurnY(ph));
            return pose;
        }

        private static Vector3[] _lampAt;

        /// <summary>
        /// Holds one entry per drawn recipe index. Each entry's expanded count must match the
        /// Core's parts for CheckTable to pass. Reordering roles changes piece indices; LampLightAt
        /// relies on index 3 of entry 5 being the crystal.
        /// </summary>
        private static readonly string[] ROLE_TABLE = {
            "cup:1", "stone:3", "stone:5", "rim:1,strip:2,handle:1",
            "leg:4,top:1", "leg:3,crystal:1", "stone:6", "post:8",
            "frame:3,roof:2,base:2", "post:2,beam:1,awning:3",
            "box:3,flower:1", "stone:5",
            "weave:4", "strand:2,seat:2",
            "deck:1,brace:1", "sail:1,spar:1,tail:1", "post:1,board:1,glyph:1",
            "bar:1,shell:2", "post:1,bar:1,feather:1", "post:1,bloom:2" };

        private static readonly string[] ORN_KEYS = { "a", "b", "c" };

        public const float SWING_PERIOD = 2.6f;
        public const float SWING_ARC = 0.42f;
        public const float SWING_PUSHED = 0.6f;
        /// <summary>
        /// A sine with a period of SWING_PERIOD seconds; for example, t = 0.65 is a quarter period
        /// and gives the full amp.
        /// </summary>
        public static float SwingAngle(double t, float amp)
        {
            return amp * (float)Math.Sin(2 * Math.PI * t / SWING_PERIOD);
        }

        /// <summary>
        /// Flies the kite downwind of paws along a line tilted up from the ground. Wind strength w
        /// is Wind / 255, clamped to [0, 1], and the wind direction is (WindDx, -WindDy), which
        /// defaults to (0.8, -0.6) in calm air.
        /// </summary>
        public static void KitePose(Vector3 paws, double t, WeatherNow now,
            float knob, int salt, out Vector3 pos, out Quaternion rot)
        {
            double wx = now.WindDx, wy = -now.WindDy;
            double wl = Math.Sqrt(wx * wx + wy * wy);
            if (!(wl > 1e-6)) { wx = 0.8; wy = -0.6; wl = 1.0; }
            wx /= wl; wy /= wl;
            double w = Math.Max(0.0, Math.Min(1.0, now.Wind / 255.0));
            double ph = salt * 0.731;
            // The line length (9 + 5w) * knob scales with the knob; elevation is 38 plus 18w
            // degrees with a 5-degree wobble. For example, calm air with knob 1 puts the kite
            // about 7.1 out and 5.5 up, plus a 0.4 bob.
            double line = (9.0 + 5.0 * w) * knob;
            const double restA = 38.0 * Math.PI / 180.0, restB = 18.0 * Math.PI / 180.0;
            double la = restA + restB * w + (5.0 * Math.PI / 180.0)
                * Math.Sin(0.61 * t + ph);
            // The heading swings up to 14 degrees either side of downwind; salt offsets the phases
            // so that separate kites drift out of step.
            double yaw = (14.0 * Math.PI / 180.0) * Math.Sin(0.37 * t + ph * 0.7);
            double cy = Math.Cos(yaw), sy = Math.Sin(yaw);
            double ox = wx * cy - wy * sy, oy = wx * sy + wy * cy;
            Vector3 dir = new Vector3((float)(ox * Math.Cos(la)),
                (float)Math.Sin(la), (float)(oy * Math.Cos(la)));
            pos = paws + dir * (float)line
                + Vector3.up * (float)(0.4 * Math.Sin(1.7 * t + ph));
            Vector3 d = pos - paws;
            // Faces along the line from paws and falls back to up when the kite sits on paws; the
            // extra roll is up to 8 degrees about the local forward axis.
            Quaternion face = Quaternion.LookRotation(
                d.sqrMagnitude >= 1e-6f ? d.normalized : Vector3.up, Vector3.up);
            rot = face * Quaternion.AngleAxis((float)(8.0 * Math.Sin(1.3 * t + ph)),
                Vector3.forward);
        }

        public const int K_LIT = 0, K_LIGHT = 5;
    }

    // The kit's text sidecar: anchors, reference numbers, lamp lights and
    // ornaments per piece name. A missing file parses as an empty info.
    public sealed class CraftKitInfo
    {
        /// <summary>
        /// Holds one ANCHOR line: an integer slot, a mode letter, then position, scale, yaw and
        /// roll in file order.
        /// </summary>
        public struct Anchor
        {
            public int Slot;
            public char Mode;
            public float X, Y, Z, Scale, Yaw, Roll;
        }

        /// <summary>
        /// Holds one ornament anchor: a tag letter, a position and a normal; OrnPose treats tag 'h'
        /// as upright.
        /// </summary>
        public struct Orn
        {
            public char Tag; public float X, Y, Z, Nx, Ny, Nz;
        }

        public string Md5 = "";
        /// <summary>
        /// Lines counts every non-blank line, comments included; Pieces counts lines whose second
        /// token is lit, hue, seam, glow or wire.
        /// </summary>
        public int Lines;
        public int Pieces;

        public readonly Dictionary<string, Anchor[]> Anchors =
            new Dictionary<string, Anchor[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, Orn[]> Ornaments =
            new Dictionary<string, Orn[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, UnityEngine.Vector3> LampLight =
            new Dictionary<string, UnityEngine.Vector3>(StringComparer.Ordinal);
        /// <summary>
        /// Reference numbers keyed first by base name and then by key, read through Ref.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, float>> _ref =
            new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal);

        /// <summary>
        /// A null baseName, an unknown name or an unknown key all give the fallback.
        /// </summary>
        public float Ref(string baseName, string key, float fallback)
        {
            Dictionary<string, float> m;
            float v;
            return baseName != null && _ref.TryGetValue(baseName, out m)
                && m.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>
        /// Parses in the invariant culture, so decimal points read the same on every locale.
        /// </summary>
        private static bool F(string s, out float v)
        {
            return float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Never stops on a bad line: a line that fails to parse or throws adds to bad and is
        /// skipped. Empty or null text gives an empty info with bad 0.
        /// </summary>
        public static CraftKitInfo Parse(string text, out int bad)
        {
            bad = 0;
            var info = new CraftKitInfo();
            if (string.IsNullOrEmpty(text)) { return info; }
            var an = new Dictionary<string, List<Anchor>>(StringComparer.Ordinal);
            var delim = new char[] { ' ', '\t' };
            // Splitting on newline and then trimming each line also drops any trailing carriage
            // return.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i].Trim();
                if (ln.Length == 0) { continue; }
                info.Lines++;
                if (ln[0] == '#')
                {
                    // Only the first comment holding "(md5 " followed by a comma sets Md5.
                    int at = ln.IndexOf("(md5 ", StringComparison.Ordinal);
                    if (info.Md5.Length == 0 && at >= 0)
                    {
                        int e = ln.IndexOf(',', at);
                        if (e > at + 5) { info.Md5 = ln.Substring(at + 5, e - at - 5).Trim(); }
                    }
                    continue;
                }
                string[] t = ln.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // Lines of the form ANCHOR name slot mode x y z scale yaw roll with the same
                    // name append in file order.
                    if (t[0] == "ANCHOR" && t.Length >= 10)
                    {
                        Anchor a = new Anchor();
                        int s;
                        if (!int.TryParse(t[2], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out s)) { bad++; continue; }
                        a.Slot = s;
                        a.Mode = t[3].Length > 0 ? t[3][0] : 'c';
                        if (!F(t[4], out a.X) || !F(t[5], out a.Y) || !F(t[6], out a.Z)
                            || !F(t[7], out a.Scale) || !F(t[8], out a.Yaw) || !F(t[9], out a.Roll))
                        { bad++; continue; }
                        List<Anchor> l;
                        if (!an.TryGetValue(t[1], out l)) { an[t[1]] = l = new List<Anchor>(8); }
                        l.Add(a);
                    }
                    else if (t[0] == "REF" && t.Length >= 3)
                    {
                        // A lamp_light REF needs three numbers after the name, or the line counts
                        // as bad.
                        if (t[1] == "lamp_light")
                        {
                            float x, y, z;
                            if (t.Length >= 6 && F(t[3], out x) && F(t[4], out y) && F(t[5], out z))
                            { info.LampLight[t[2]] = new UnityEngine.Vector3(x, y, z); }
                            else { bad++; }
                            continue;
                        }
                        Dictionary<string, float> m;
                        if (!info._ref.TryGetValue(t[1], out m))
                        { info._ref[t[1]] = m = new Dictionary<string, float>(StringComparer.Ordinal); }
                        // Scans for a non-number token followed by a number, stores that pair and
                        // skips past it. For example, REF base w 1.5 h 2 stores w = 1.5 and h = 2.
                        // Stray tokens are passed over without counting as bad.
                        for (int k = 2; k + 1 < t.Length; k++)
                        {
                            float v, skip;
                            if (!F(t[k], out skip) && F(t[k + 1], out v))
                            {
                                m[t[k]] = v;
                                k++;
                            }
                        }
                    }
                    else if (t[0] == "ORN" && t.Length >= 3)
                    {
                        // Each token tag:x,y,z,nx,ny,nz adds one anchor. Tokens without the colon
                        // are skipped silently, while short or unparsable ones count as bad. A
                        // later ORN line for the same name replaces the earlier list.
                        var list = new List<Orn>(12);
                        for (int k = 2; k < t.Length; k++)
                        {
                            string tk = t[k];
                            if (tk.Length >= 3 && tk[1] == ':')
                            {
                                string[] d = tk.Substring(2).Split(',');
                                if (d.Length < 6) { bad++; continue; }
                                Orn o = new Orn { Tag = tk[0] };
                                if (F(d[0], out o.X) && F(d[1], out o.Y) && F(d[2], out o.Z)
                                    && F(d[3], out o.Nx) && F(d[4], out o.Ny) && F(d[5], out o.Nz))
                                { list.Add(o); } else { bad++; }
                            }
                        }
                        info.Ornaments[t[1]] = list.ToArray();
                    }
                    else if (t.Length >= 3
                        && (t[1] == "lit" || t[1] == "hue" || t[1] == "seam"
                            || t[1] == "glow" || t[1] == "wire"))
                    {
                        // Only counted; the piece itself is read from the kit, not from here.
                        info.Pieces++;
                    }
                }
                catch (Exception) { bad++; }
            }
            // Anchor lists become arrays only after every line is read, so ANCHOR lines for one
            // name end up together even when they are apart in the file.
            foreach (var kv in an) { info.Anchors[kv.Key] = kv.Value.ToArray(); }
            return info;
        }
    }
}
