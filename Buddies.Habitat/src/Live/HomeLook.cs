/*
 * Shared helpers for drawing placed homes from a kit of mesh pieces. HomeLook holds the Vale and
 * KitSet set by Bind and cleared by Unbind, and reads UI knobs afresh on each access. It also
 * supplies colours, piece and ornament names, per-vertex codes, wire materials and small mesh
 * stamps; its colour, name and ornament tables and its shader ids are filled lazily on first use.
 * HomeFrame places a home from unit-square coordinates and turns the home's own x, y, z into Unity
 * space, negating z on output. M34 is a double-precision affine transform with composition and
 * with point and normal mapping.
 */
using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat.Live
{
    public static class HomeLook
    {
        public static ValeShared Vale;
        public static KitSet Kit;
        public static bool Active;

        /// <summary>
        /// Each knob property queries UiLayout on every read; nothing is cached.
        /// </summary>
        public static bool KnobOn { get { return UI.UiLayout.KB(UI.Kit.UiSchema.ValeHearth); } }
        public static float KCutH { get { return UI.UiLayout.K(UI.Kit.UiSchema.ValeHearthCutH); } }
        public static float KFire { get { return UI.UiLayout.K(UI.Kit.UiSchema.ValeHearthFire); } }
        public static bool KDecor { get { return UI.UiLayout.KB(UI.Kit.UiSchema.ValeHearthDecor); } }
        public static bool KPainting { get { return UI.UiLayout.KB(UI.Kit.UiSchema.ValeHearthPainting); } }
        public static float KNeat { get { return UI.UiLayout.K(UI.Kit.UiSchema.ValeHearthNeat); } }
        public static float KWire { get { return UI.UiLayout.K(UI.Kit.UiSchema.ValeHearthWire); } }
        public static float KGlow { get { return UI.UiLayout.K(UI.Kit.UiSchema.ValeHearthGlow); } }
        public static bool KGrass { get { return UI.UiLayout.KB(UI.Kit.UiSchema.ValeHearthGrass); } }
        public static bool HoloPulse { get { return UI.UiLayout.KB(UI.Kit.UiSchema.ValeHoloPulse); } }
        public static float KPulseSpeed { get { return UI.UiLayout.K(UI.Kit.UiSchema.ValeHoloPulseSpeed); } }

        public const double REF_RW = 3.68;

        /// <summary>
        /// One value per home form, indexed by form in DoorWiden.
        /// </summary>
        public static readonly double[] DOOR_HALF =
        {
            0.34374999999999994, 0.31929347826086957, 0.2907608695652174, 0.39809782608695654
        };

        static Color[] _groupLight;

        /// <summary>
        /// Both Bind and Unbind leave Active false.
        /// </summary>
        public static void Bind(ValeShared v, KitSet kit)
        {
            Vale = v;
            Kit = kit;
            Active = false;
        }

        public static void Unbind()
        {
            Vale = null;
            Kit = null;
            Active = false;
        }

        /// <summary>
        /// The colour table is parsed from GROUP_HEX on the first call; an out-of-range group falls
        /// back to entry 0.
        /// </summary>
        public static Color GroupLight(int g)
        {
            if (_groupLight == null)
            {
                _groupLight = new Color[GROUP_HEX.Length];
                for (int i = 0; i < GROUP_HEX.Length; i++)
                {
                    Vector4 c = ThreeCol.Hex(GROUP_HEX[i]);
                    _groupLight[i] = new Color(c.x, c.y, c.z, 1f);
                }
            }
            return _groupLight[g < 0 || g >= _groupLight.Length ? 0 : g];
        }

        public static Color HueLight(int hue)
        {
            // Wraps any hue, negative ones included, into 0..359 before scaling it to 0..1, so -30
            // becomes 330.
            Vector4 c = ThreeCol.Hsl(((hue % 360) + 360) % 360 / 360.0, 0.78, 0.62);
            return new Color(c.x, c.y, c.z, 1f);
        }

        // An item's colour from its kind and hue; a variant is more saturated and lighter.
        public static Color ItemColour(int kind, int hue, int var)
        {
            // Kind 15 gets saturation 0.22 and lightness 0.50, kind 14 gets 0.55 and 0.56, and
            // other kinds get 0.72 and 0.56; a variant of kind 14 ends at 0.67 and 0.60.
            double s = kind == 15 ? 0.22 : kind == 14 ? 0.55 : 0.72;
            double l = kind == 15 ? 0.50 : 0.56;
            if (var > 0) { s = Math.Min(0.9, s + 0.12); l = 0.60; }
            Vector4 c = ThreeCol.Hsl(((hue % 360) + 360) % 360 / 360.0, s, l);
            return new Color(c.x, c.y, c.z, 1f);
        }

        public static Color Tint(Color kit, Color item, float k)
        {
            float kl = 0.2126f * kit.r + 0.7152f * kit.g + 0.0722f * kit.b;
            // Item luminance is floored at 0.02 so that a black item cannot cause a division by
            // zero.
            float il = Mathf.Max(0.02f, 0.2126f * item.r + 0.7152f * item.g + 0.0722f * item.b);
            // Scales the item toward the kit's brightness, clamped and softened into 0.3625..2.02:
            // kit luminance 0.5 over item luminance 0.25 gives 2 * 0.85 + 0.15 = 1.85. The kit's
            // alpha is kept, and k blends from the kit colour (0) to the tinted colour (1).
            float ratio = Mathf.Clamp(kl / il, 0.25f, 2.2f) * 0.85f + 0.15f;
            Color tinted = new Color(item.r * ratio, item.g * ratio, item.b * ratio, kit.a);
            return Color.Lerp(kit, tinted, k);
        }

        // A muted wire colour: the colour at wire opacity over a share of its luminance.
        public static Color Grey(Color c)
        {
            float grey = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            // White comes out as 0.62, 0.62, 0.66, since 0.3 + 0.7 = 1 before the final factors
            // are applied.
            return new Color(
                (c.r * WIRE_OPACITY + grey * 0.7f) * 0.62f,
                (c.g * WIRE_OPACITY + grey * 0.7f) * 0.62f,
                (c.b * WIRE_OPACITY + grey * 0.7f) * 0.66f, c.a);
        }

        // Part names per form, part and variant, built once.
        static string[][][] _names;

        public static Kit.KitMeshData Piece(string name)
        {
            KitSet k = Kit;
            // Null while no kit is bound.
            return k == null || name == null ? null : k.Get(name);
        }

        public static double DoorWiden(int form, double rw)
        {
            // A bad form, or an rw that is zero, negative or NaN, gives no widening.
            if (form < 0 || form >= DOOR_HALF.Length || !(rw > 0.0)) return 0.0;
            // Example: rw 3.68 gives half 0.36685; subtracting form 0's 0.34375 widens the door by
            // about 0.0231, while form 3 gets 0.
            double half = 1.35 / rw;
            return Math.Max(0.0, half - DOOR_HALF[form]);
        }

        /// <summary>
        /// Pushes x outward by up to d, in proportion to x / half clamped to ±1: with d 0.02 and
        /// half 0.5, x 0.25 moves to 0.26, and anything beyond ±0.5 moves the full 0.02.
        /// </summary>
        public static float DoorX(float x, double d, double half)
        {
            if (d <= 0.0) return x;
            double t = x / half;
            if (t > 1.0) t = 1.0;
            else if (t < -1.0) t = -1.0;
            return (float)(x + d * t);
        }

        public static string PartName(int form, int p, int variant)
        {
            // The table covers four forms, with part counts taken from Hearth, and is built in a
            // local before being stored in _names.
            if (_names == null)
            {
                string[][][] names = new string[4][][];
                for (int f = 0; f < 4; f++)
                {
                    int count = Hearth.PartCount(f);
                    names[f] = new string[count][];
                    for (int i = 0; i < count; i++)
                    {
                        int role, info1, info2, info3;
                        Hearth.PartInfo(f, i, out role, out info1, out info2, out info3);
                        // Only the role from PartInfo is used; the part index is zero-padded, so
                        // part 3 reads p03.
                        string stem = "home_" + HomeForm.KEYS[f] + "_p" + i.ToString("00") + "_" + PartRole.KEYS[role];
                        names[f][i] = new string[V_COUNT];
                        for (int v = 0; v < V_COUNT; v++) names[f][i][v] = stem + V_SUFFIX[v];
                    }
                }
                _names = names;
            }
            // Any index outside the table, including a variant at or above V_COUNT, yields null.
            if (form < 0 || form >= _names.Length || p < 0 || p >= _names[form].Length
                || variant < 0 || variant >= V_COUNT)
                return null;
            return _names[form][p][variant];
        }

        public static int VariantOf(int form, int group, int role, int seg, int course,
            int windowSeg, bool windowPlus)
        {
            // Role 3 always picks plus or minus. Role 0 takes the window variant only in forms 0
            // and 2, course 1, at windowSeg. Role 2 is round for group 0 in form 0, and square for
            // group 3 in forms 0 and 3.
            if (role == 3) return windowPlus ? V_PLUS : V_MINUS;
            if (role == 0 && (form == 0 || form == 2) && course == 1 && seg == windowSeg) return V_WIN;
            if (role == 2)
            {
                if (group == 0 && form == 0) return V_ROUND;
                if (group == 3 && (form == 0 || form == 3)) return V_SQUARE;
            }
            return V_PLAIN;
        }

        public static string[] Ornaments(int group, int form)
        {
            KitSet k = Kit;
            // With no kit, the empty result is not cached, so a later call made after Bind still
            // scans the kit.
            if (k == null) return new string[0];
            // The key is unique for forms 0 to 7; the list is cached after the first scan and
            // reused on later calls.
            int key = group * 8 + form;
            string[] list;
            if (_orn.TryGetValue(key, out list)) return list;
            string prefix = "home_orn_"
                + (group >= 0 && group < Nature.GROUPS.Length ? Nature.GROUPS[group] : "x") + "_"
                + (form >= 0 && form < 4 ? HomeForm.KEYS[form] : "x") + "_";
            List<string> found = new List<string>();
            foreach (KeyValuePair<string, KitMeshData> e in k.Pieces)
                if (e.Key.StartsWith(prefix, StringComparison.Ordinal)) found.Add(e.Key);
            // An ordinal sort keeps the order independent of dictionary enumeration and culture.
            found.Sort(StringComparer.Ordinal);
            list = found.ToArray();
            _orn[key] = list;
            return list;
        }

        public static int TwinOf(string name)
        {
            // Order matters: a name ending in _pane_glow also ends in _glow, so it must be tested
            // first.
            if (name.EndsWith("_pane_glow", StringComparison.Ordinal)) return T_PANE;
            if (name.EndsWith("_glow", StringComparison.Ordinal)) return T_GLOW;
            if (name.EndsWith("_hue", StringComparison.Ordinal)) return T_HUE;
            if (name.EndsWith("_seam", StringComparison.Ordinal)) return T_SEAM;
            return T_LIT;
        }

        public static bool IsVent(string name)
        {
            // A vent is a _vent_roof piece with none of the twin suffixes.
            return name.IndexOf("_vent_roof", StringComparison.Ordinal) >= 0 && TwinOf(name) == T_LIT;
        }

        public static float Code(int slot, int role, int kind)
        {
            // Packs slot into 4 bits, role into the 2 bits above it, and kind from 64 upward: slot
            // 5, role 2, kind 3 gives 5 + 32 + 192 = 229. Higher bits of slot and role are
            // dropped.
            return (slot & 15) + 16 * (role & 3) + 64 * kind;
        }

        public const int QWire = 2717;
        public const int QGlow = 2713;
        public const int V_PLAIN = 0, V_WIN = 1, V_PLUS = 2, V_MINUS = 3, V_ROUND = 4,
            V_SQUARE = 5, V_COUNT = 6;
        static readonly string[] V_SUFFIX = { "", "_win", "_plus", "_minus", "_round", "_square" };
        public const int T_LIT = 0, T_HUE = 1, T_SEAM = 2, T_GLOW = 3, T_PANE = 4;

        public const int R_KEEP = 0, R_WALL = 1, R_ROOF = 2, R_CAP = 3;

        static int _idCut, _idCut2;
        public const int K_PLAIN = 0, K_PAINT = 1, K_ORN = 2, K_BLOB = 3, K_INNER = 4;

        public const int K_PANE = 1;
        static int _idK;

        static int _idPulseK, _idPulseCol;

        static int _idPaint;
        public static int PaintHang = 40;
        public static readonly UnityEngine.Vector4 WIRE_COL = new UnityEngine.Vector4(
            0.30f, 0.86f, 1f, 1f);
        public static readonly Vector4 WIRE_PULSE = new Vector4(0.68f, 0.96f, 1f, 1f);

        public const float WIRE_OPACITY = 0.3f;

        public const float PULSE_SPEED = 2f, PULSE_TAIL = 1.3f, PULSE_GAIN = 0.95f;

        public static Material WireMat(string name, Vector4 col, float opacity,
            List<UnityEngine.Object> owned)
        {
            // The owned list is passed to ValeMats.Make; the pulse colour and pulse parameters are
            // set here, with the pulse switched on.
            Material m = ValeMats.Make("ValeHearthWire", name, QWire,
                ValeBlend.NormalGlow, true, false, CullMode.Off, owned);
            m.SetVector(ValeIds.Color, col);
            m.SetFloat(ValeIds.Opacity, opacity);
            m.SetVector(IdPulseCol, WIRE_PULSE);
            SetPulse(m, true);
            return m;
        }

        public static void SetPulse(Material m, bool on)
        {
            if (m == null) return;
            // Packs speed, tail, gain and an on flag into one vector. Speed is 2 times the knob
            // value floored at 0.05, so a knob of 0 gives 0.1 and a knob of 1.5 gives 3. The knob
            // is read only here, so a changed knob takes effect on the next call.
            m.SetVector(IdPulseK, new Vector4(
                PULSE_SPEED * Mathf.Max(0.05f, KPulseSpeed),
                PULSE_TAIL, PULSE_GAIN, on ? 1f : 0f));
        }

        public const int K_FIRE = 5;
        public const int K_SPARK = 6;

        static readonly string[] GROUP_HEX = { "#66e6ff", "#aef4ff", "#ff9a40", "#aef4ff" };

        public static float H01(uint a, uint b)
        {
            // Hashes two values to a float in [0, 1) by taking the top 24 bits of the mixed value
            // times 2^-24; the same pair always gives the same result.
            uint v = a * 2654435761u ^ ((b + 2135587861u) * 2246822507u);
            uint m = (v ^ (v >> 15)) * 739982445u;
            uint n = (m ^ (m >> 12)) * 695872825u;
            return ((n ^ (n >> 15)) >> 8) * (1f / (1u << 24));
        }

        // A centroid stamp: three discs crossed through it, alpha 0 at their edges.
        public static void Blob(ValeMeshBuilder b, Vector3 c, float r, Color col, float code,
            int segs)
        {
            // Three discs lie in the XY, YZ and XZ planes, each a fan of segs triangles around a
            // centre vertex; uv y is 0, 0.37 or 0.74 depending on the plane.
            for (int axis = 0; axis < 3; axis++)
            {
                int center = b.V(c, Vector3.up, col, new Vector4(code, 0.37f * axis, 0f, 0f), Vector4.zero, Vector4.zero);
                // Read after the centre vertex is added, so first is the index of the first rim
                // vertex and the fan can refer to it.
                int first = b.Count;
                for (int i = 0; i < segs; i++)
                {
                    float th = i * 2f * Mathf.PI / segs;
                    float a = Mathf.Cos(th) * r, v = Mathf.Sin(th) * r;
                    Vector3 p = axis == 0 ? new Vector3(a, v, 0) : axis == 1 ? new Vector3(0, a, v) : new Vector3(a, 0, v);
                    // Rim vertices keep the colour but have alpha 0, so the disc fades out from
                    // its centre.
                    b.V(c + p, Vector3.up, new Color(col.r, col.g, col.b, 0f), new Vector4(code, 0.37f * axis, 0f, 0f), Vector4.zero, Vector4.zero);
                }
                for (int i = 0; i < segs; i++) b.Tri(center, first + i, first + (i + 1) % segs);
            }
        }

        static readonly Dictionary<int, string[]> _orn = new Dictionary<int, string[]>();

        // A flat disc whose rim follows the terrain just above it.
        public static void Pool(ValeMeshBuilder b, Vector3 c, float r, Color col, float code,
            int segs, ValeMath.Terrain T)
        {
            // The centre stays at c.y; only the rim points follow the terrain.
            int center = b.V(c, Vector3.up, col, new Vector4(code, 0, 0, 0), Vector4.zero, Vector4.zero);
            int first = b.Count;
            for (int i = 0; i < segs; i++)
            {
                float th = i * 2f * Mathf.PI / segs;
                Vector3 p = c + new Vector3(Mathf.Cos(th) * r, 0, Mathf.Sin(th) * r);
                // Terrain is sampled at (x, -z), the same sign flip HomeFrame applies to z on
                // output; without a terrain the rim stays at c.y.
                if (T != null) p.y = (float)T.Y(p.x, -p.z) + 0.05f;
                b.V(p, Vector3.up, new Color(col.r, col.g, col.b, 0f), new Vector4(code, 0, 0, 0), Vector4.zero, Vector4.zero);
            }
            for (int i = 0; i < segs; i++) b.Tri(center, first + (i + 1) % segs, first + i);
        }

        public static void Reset(ValeMeshBuilder b)
        {
            KitBake.Reset(b);
        }

        static int _idE = int.MinValue;
        public static int IdE { get { Ids(); return _idE; } }
        public static int IdCut { get { Ids(); return _idCut; } }
        public static int IdCut2 { get { Ids(); return _idCut2; } }
        public static int IdK { get { Ids(); return _idK; } }
        public static int IdPulseK { get { Ids(); return _idPulseK; } }
        public static int IdPulseCol { get { Ids(); return _idPulseCol; } }
        public static int IdPaint { get { Ids(); return _idPaint; } }
        /// <summary>
        /// All ids are looked up together on the first access through any Id property, with _idE at
        /// int.MinValue meaning not yet done; the other fields read 0 until then, so use the
        /// properties.
        /// </summary>
        static void Ids()
        {
            if (_idE != int.MinValue) return;
            _idE = Shader.PropertyToID("_HearthE");
            _idCut = Shader.PropertyToID("_HearthCut");
            _idCut2 = Shader.PropertyToID("_HearthCut2");
            _idK = Shader.PropertyToID("_HearthK");
            _idPulseK = Shader.PropertyToID("_PulseK");
            _idPulseCol = Shader.PropertyToID("_PulseCol");
            _idPaint = Shader.PropertyToID("_PaintTex");
        }
    }

    // A placed home's frame: its centre, ground height, size and door direction.
    public struct HomeFrame
    {
        public double Cx, Cz, Gy, Rw;
        public double Dx, Dz;
        /// <summary>
        /// The world span and centre z are kept so that ToKit can map unit-square points without
        /// the world.
        /// </summary>
        public double Span, WCz;

        /// <summary>
        /// ux and uy span the world square, so 0.5 maps to x 0 and to W.Cz in z. Ground height
        /// comes from the terrain at that point, or 0 without a terrain, and Hearth.Dir(door)
        /// selects an entry in DX16 and DY16.
        /// </summary>
        public static HomeFrame Of(ValeWorld W, ValeMath.Terrain T,
            double ux, double uy, double rw, int door)
        {
            HomeFrame f = new HomeFrame();
            f.Cx = (ux - 0.5) * W.Span;
            f.Cz = W.Cz + (uy - 0.5) * W.Span;
            int d = Hearth.Dir(door);
            f.Gy = T != null ? T.Y(f.Cx, f.Cz) : 0.0;
            f.Rw = rw;
            f.Dx = Hearth.DX16[d];
            f.Dz = Hearth.DY16[d];
            f.Span = W.Span;
            f.WCz = W.Cz;
            return f;
        }

        // A unit-square point, turned into the frame's own axes.
        public void ToKit(double ux, double uy, out double kx, out double kz)
        {
            double lx = (ux - 0.5) * Span - Cx, lz = WCz + (uy - 0.5) * Span - Cz;
            // This is the inverse of Local's turn when (Dx, Dz) has unit length; the result is not
            // divided by Rw, so it matches Local's arguments, not Kit's.
            kx = lx * Dz - lz * Dx;
            kz = lx * Dx + lz * Dz;
        }

        // A point, in the frame's own units -- x right, y up, z forward.
        public UnityEngine.Vector3 Kit(double x, double y, double z)
        {
            return Local(x * Rw, y * Rw, z * Rw);
        }

        public UnityEngine.Vector3 Local(double x, double y, double z)
        {
            // Turns local x and z so that +z points along (Dx, Dz) and +x along (Dz, -Dx): with D
            // = (1, 0), local z adds to world x and local x subtracts from world z. Output z is
            // negated for Unity.
            double wx = Cx + (x * Dz + z * Dx), wz = Cz + (z * Dz - x * Dx);
            return new UnityEngine.Vector3((float)wx, (float)(Gy + y), (float)-wz);
        }

        public UnityEngine.Vector3 Dir(double x, double y, double z)
        {
            // The same turn as Local, without the centre or ground height, for directions.
            double wx = x * Dz + z * Dx, wz = z * Dz - x * Dx;
            return new UnityEngine.Vector3((float)wx, (float)y, (float)-wz);
        }

        public UnityEngine.Vector3 Centre
        {
            get { return new UnityEngine.Vector3((float)Cx, (float)Gy, (float)-Cz); }
        }
    }

    // A 3x4 affine transform, row-major: a 3x3 linear part and a translation.
    public struct M34
    {
        public double A, B, C, D, E, F, G, H, I, Tx, Ty, Tz;

        public static M34 Identity()
        {
            M34 m = new M34();
            m.A = 1; m.E = 1; m.I = 1;
            return m;
        }

        public static M34 Translate(double x, double y, double z)
        {
            M34 m = Identity();
            m.Tx = x; m.Ty = y; m.Tz = z;
            return m;
        }

        public static M34 Scale(double s)
        {
            M34 m = new M34();
            m.A = s; m.E = s; m.I = s;
            return m;
        }

        // Rotations about each axis.
        public static M34 TurnY(double a)
        {
            // A positive a turns +x toward +z.
            double c = Math.Cos(a), s = Math.Sin(a);
            return new M34 { A = c, C = -s, E = 1, G = s, I = c };
        }

        public static M34 TurnX(double a)
        {
            // A positive a turns +y toward +z.
            double c = Math.Cos(a), s = Math.Sin(a);
            return new M34 { A = 1, E = c, F = -s, H = s, I = c };
        }

        public static M34 TurnZ(double a)
        {
            // A positive a turns +x toward +y.
            double c = Math.Cos(a), s = Math.Sin(a);
            return new M34 { A = c, B = -s, D = s, E = c, I = 1 };
        }

        // Rodrigues rotation about a unit axis.
        public static M34 TurnAxis(double ux, double uy, double uz, double a)
        {
            // The axis is not normalised here. About (1,0,0) or (0,0,1) this equals TurnX or
            // TurnZ; about (0,1,0) it turns the opposite way to TurnY.
            double c = Math.Cos(a), s = Math.Sin(a), t = 1 - c;
            return new M34
            {
                A = t * ux * ux + c, B = t * ux * uy - s * uz, C = t * ux * uz + s * uy,
                D = t * ux * uy + s * uz, E = t * uy * uy + c, F = t * uy * uz - s * ux,
                G = t * ux * uz - s * uy, H = t * uy * uz + s * ux, I = t * uz * uz + c,
            };
        }

        // Apply o first, then this, as a matrix-matrix product: A(B(v)).
        public M34 Mul(M34 o)
        {
            // Order matters: Translate(1,0,0).Mul(Scale(2)) sends (1,0,0) to (3,0,0), while
            // Scale(2).Mul(Translate(1,0,0)) sends it to (4,0,0).
            M34 r = new M34();
            r.A = A * o.A + B * o.D + C * o.G; r.B = A * o.B + B * o.E + C * o.H; r.C = A * o.C + B * o.F + C * o.I;
            r.D = D * o.A + E * o.D + F * o.G; r.E = D * o.B + E * o.E + F * o.H; r.F = D * o.C + E * o.F + F * o.I;
            r.G = G * o.A + H * o.D + I * o.G; r.H = G * o.B + H * o.E + I * o.H; r.I = G * o.C + H * o.F + I * o.I;
            r.Tx = A * o.Tx + B * o.Ty + C * o.Tz + Tx;
            r.Ty = D * o.Tx + E * o.Ty + F * o.Tz + Ty;
            r.Tz = G * o.Tx + H * o.Ty + I * o.Tz + Tz;
            return r;
        }

        // A point: linear then translation.
        public void P(double x, double y, double z, out double ox, out double oy, out double oz)
        {
            ox = A * x + B * y + C * z + Tx;
            oy = D * x + E * y + F * z + Ty;
            oz = G * x + H * y + I * z + Tz;
        }

        // A normal: linear, renormalised; a degenerate one falls back to (0,1,0).
        public void N(double x, double y, double z, out double ox, out double oy, out double oz)
        {
            ox = A * x + B * y + C * z;
            oy = D * x + E * y + F * z;
            oz = G * x + H * y + I * z;
            double l = Math.Sqrt(ox * ox + oy * oy + oz * oz);
            if (l > 1e-12) { ox /= l; oy /= l; oz /= l; }
            else { ox = 0; oy = 1; oz = 0; }
        }
    }
}
