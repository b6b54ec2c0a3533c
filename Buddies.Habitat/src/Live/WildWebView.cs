/*
 * Draws three groups of wild animals from the sim's web state each frame with immediate
 * Graphics.DrawMesh calls, and also dens from the change state and pulsing rings under residents.
 * Per-animal display state lives in four parallel arrays indexed by slot: the id in the slot, its
 * eased position, its yaw and a per-frame live flag. Slot maps an animal id to a slot, and any
 * slot whose animal was not seen this frame is freed at the end of Tick. Meshes are built once in
 * the constructor from flat triangle lists with face normals. The two static text builders sample
 * the weather directly and return empty text when the web state is missing.
 */
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;

namespace Buddies.Habitat.Live
{
        /// <summary>
        /// Draws the wild animals, dens and alarm rings of the habitat, and
        /// builds the year and season lines.
        ///
        /// Animals glide toward the position the sim reports and turn to
        /// face where they are going instead of snapping.
        /// </summary>
        public sealed class WildWebView : System.IDisposable
        {
                /// <summary>
                /// 144 slots; the parallel arrays below are sized 144, and Slot and Tick loop to
                /// MAX over them, so the two numbers have to stay equal.
                /// </summary>
                private const int MAX = 16 * 9;
                /// <summary>
                /// Easing uses k = 1 - exp(-6 dt), which closes the same share of the gap per
                /// second at any frame rate; at 60 fps k ≈ 0.095.
                /// </summary>
                private const float EASE = 6f;
                /// <summary>
                /// Hover height of a prowler above the ground; it is also the height of the ears in
                /// the prowler mesh.
                /// </summary>
                private const float PROWLER_H = 0.32f;
                /// <summary>
                /// Base hover height of a mote; it is also a tick's draw scale and the head's
                /// half-height in the prowler mesh.
                /// </summary>
                private const float MOTE_H = 0.12f;
                /// <summary>
                /// Seconds for one pulse of an alarm ring.
                /// </summary>
                private const float ALARM_S = 1.4f;
                private static readonly Vector4 COL_PROWLER = new Vector4(0.62f, 0.32f, 1.00f, 1f);
                private static readonly Vector4 COL_HUNT = new Vector4(1.00f, 0.25f, 0.55f, 1f);
                private static readonly Vector4 COL_TICK = new Vector4(1.00f, 0.52f, 0.18f, 1f);
                private static readonly Vector4 COL_MITE = new Vector4(0.42f, 1.00f, 0.62f, 1f);
                private static readonly Vector4 COL_MOTE = new Vector4(0.62f, 0.86f, 1.00f, 1f);
                private static readonly Vector4 COL_DEN = new Vector4(0.20f, 0.17f, 0.14f, 1f);
                private static readonly Vector4 COL_ALARM = new Vector4(1.00f, 0.78f, 0.25f, 1f);
                private readonly Mesh _prowler, _tick, _mote, _den, _ring;
                private readonly Material _mProwler, _mHunt, _mTick, _mMite, _mMote, _mDen, _mAlarm, _mHeard;
                /// <summary>
                /// Time accumulated only on frames where Tick runs; it drives mote bobbing and ring
                /// phase.
                /// </summary>
                private float _t;
                public int Draws;

                /// The current weather as text.
                public static string YearLine(ValeShared v)
                {
                        if (v == null || v.Wilds == null || v.Wilds.Web == null) return "";
                        return Climate.Text(Weather.At(v, v.Tick));
                }

                /// The part of the year, any climate event and the eldest generation.
                public static string SeasonLine(ValeShared v, int eldestGen)
                {
                        if (v == null || v.Wilds == null || v.Wilds.Web == null) return "";
                        WeatherNow w = Weather.At(v, v.Tick);
                        // A Part outside 0..11 falls back to the first name.
                        string part = ClimateTable.PART_NAMES[w.Part < 0 || w.Part > 11 ? 0 : w.Part];
                        // Event 0 adds nothing, and an event past the end of KEYS is skipped.
                        if (w.Event != 0 && w.Event < ClimateEvent.KEYS.Length)
                                part += " - a " + ClimateEvent.KEYS[w.Event];
                        // Generations below 2 are left out.
                        if (eldestGen >= 2) part += " - generation " + eldestGen;
                        return part;
                }

                private readonly List<Object> _owned = new List<Object>();
                /// <summary>
                /// -1 marks a free slot.
                /// </summary>
                private readonly int[] _id = new int[144];
                private readonly Vector3[] _p = new Vector3[144];
                private readonly float[] _yaw = new float[144];
                /// <summary>
                /// Set for each slot drawn this frame; Slot does not hand out a slot while this
                /// flag is set.
                /// </summary>
                private readonly bool[] _live = new bool[144];

                public WildWebView()
                {
                        _prowler = Keep(Prowler());
                        _tick = Keep(Gem(0.5f, .35f));
                        _mote = Keep(Gem(.5f, .5f));
                        _den = Keep(Ring(.9f, .6f, 12, "web-den"));
                        _ring = Keep(Ring(1f, .86f, 24, "web-alarm"));
                        _mProwler = Lit("web-prowler", COL_PROWLER);
                        _mHunt = Glow("web-prowler-hunt", COL_HUNT, .9f);
                        _mTick = Lit("web-tick", COL_TICK);
                        _mMite = Glow("web-mite", COL_MITE, .85f);
                        _mMote = Glow("web-mote", COL_MOTE, .7f);
                        _mDen = Lit("web-den", COL_DEN);
                        _mAlarm = Glow("web-alarm", COL_ALARM, .85f);
                        _mHeard = Glow("web-heard", COL_ALARM, .35f);
                        // Every slot starts free.
                        for (int i = 0; i < MAX; i++) _id[i] = -1;
                }

                /// <summary>
                /// Registers the mesh so Dispose destroys it.
                /// </summary>
                private Mesh Keep(Mesh m) { _owned.Add(m); return m; }

                private Material Lit(string name, Vector4 col)
                {
                        Material m = ValeMats.Make("ValeHearthLit", name,
                                2000, ValeBlend.Opaque, true, true,
                                UnityEngine.Rendering.CullMode.Off, _owned);
                        m.SetVector(ValeIds.Color, col);
                        m.SetFloat(ValeIds.Rim, 1f);
                        return m;
                }

                private Material Glow(string name, Vector4 col, float opacity)
                {
                        Material m = ValeMats.Make("ValeHearthGlow", name,
                                2713, ValeBlend.AddGlow, true, false,
                                UnityEngine.Rendering.CullMode.Off, _owned);
                        m.SetVector(ValeIds.Color, col);
                        m.SetFloat(ValeIds.Opacity, opacity);
                        return m;
                }

                /// Glides each drawn animal toward the unit the sim says it is
                /// on and turns it toward it, then draws the dens and the alarm
                /// rings around Residents that are huddling or just heard one.
                public void Tick(float dt, ValeShared v, ValeWorld W, ValeMath.Terrain T, Camera cam,
                        List<ResidentView> views, bool on)
                {
                        Draws = 0;
                        // Draws is already 0, so an off frame reports no draws. Slots are left
                        // untouched, so animals resume from their eased positions.
                        if (!on || v == null || v.Wilds == null || v.Wilds.Web == null || cam == null) return;
                        _t += dt;
                        WebState w = v.Wilds.Web;
                        float k = 1f - Mathf.Exp(-EASE * dt);
                        // Live flags are cleared first so that this frame's sightings alone decide
                        // which slots survive.
                        for (int i = 0; i < MAX; i++) _live[i] = false;
                        for (int i = 0; i < w.Animals.Count; i++)
                        {
                                WildAnimal a = w.Animals[i];
                                if (!a.Alive) continue;
                                // Only these three groups are drawn. An animal that is both class
                                // 2 and kind 25 takes the prowler branch, because every branch
                                // tests prowler first.
                                bool prowler = a.Class == 2;
                                bool tick = a.Kind == 25;
                                bool mote = a.Class == 3;
                                if (!prowler && !tick && !mote) continue;
                                int slot = Slot(a.Id);
                                // With all 144 slots taken, the animal is skipped this frame.
                                if (slot < 0) continue;
                                float h = prowler ? PROWLER_H
                                        : mote ? MOTE_H + 0.05f * Mathf.Sin(_t * 2.1f + a.Id) : 0.06f;
                                Vector3 to = ResidentView.UnitToUnity(W, T, a.X, a.Y) + Vector3.up * h;
                                // A slot newly given to this id snaps to the target with yaw 0, so
                                // it never glides from a previous occupant's place.
                                if (_id[slot] != a.Id) { _id[slot] = a.Id; _p[slot] = to; _yaw[slot] = 0f; }
                                Vector3 d = to - _p[slot];
                                // The animal turns only while more than 0.02 units from its
                                // target, so a nearly stopped one keeps its heading. Atan2(x, z)
                                // measures yaw from +z.
                                if (d.sqrMagnitude > 4e-4f)
                                        _yaw[slot] = Mathf.LerpAngle(_yaw[slot],
                                                Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, k);
                                _p[slot] += d * k;
                                _live[slot] = true;
                                // Prowler size grows with its first gene value, so P(1) 40 gives
                                // 0.8; ticks use 0.12 and motes 0.08.
                                float s = prowler ? 0.6f + a.Gen.P(1) / 200f
                                        : tick ? MOTE_H : 0.08f;
                                Matrix4x4 m = Matrix4x4.TRS(_p[slot],
                                        Quaternion.Euler(0f, _yaw[slot], 0f), new Vector3(s, s, s));
                                if (prowler)
                                {
                                        Graphics.DrawMesh(_prowler, m, _mProwler, 0, cam, 0, null, false, false);
                                        Draws++;
                                        // Modes 5 and 6 add a second draw, 8% larger, with the
                                        // hunt glow.
                                        if (a.Mode == 5 || a.Mode == 6)
                                        {
                                                Graphics.DrawMesh(_prowler, m * Matrix4x4.Scale(new Vector3(1.08f, 1.08f, 1.08f)),
                                                        _mHunt, 0, cam, 0, null, false, false);
                                                Draws++;
                                        }
                                }
                                else if (tick)
                                {
                                        Graphics.DrawMesh(_tick, m, _mTick, 0, cam, 0, null, false, false);
                                        Draws++;
                                }
                                else
                                {
                                        // Kind 48 uses the mite colour; other motes use the mote
                                        // colour.
                                        Material mm = a.Kind == 48 ? _mMite : _mMote;
                                        Graphics.DrawMesh(_mote, m, mm, 0, cam, 0, null, false, false);
                                        Draws++;
                                }
                        }
                        // Slots not seen this frame are freed, so an id that reappears later snaps
                        // into place rather than gliding.
                        for (int i = 0; i < MAX; i++) if (!_live[i]) _id[i] = -1;
                        ChangeState ch = v.Wilds.Change;
                        if (ch != null)
                        {
                                for (int i = 0; i < ch.Dens.Count; i++)
                                {
                                        DenSpot ds = ch.Dens[i];
                                        // Kind 1 dens are drawn 1.1 wide and all others 0.7,
                                        // lifted 0.02 above the ground.
                                        float s = ds.Kind == 1 ? 1.1f : 0.7f;
                                        Matrix4x4 m = Matrix4x4.TRS(ResidentView.UnitToUnity(W, T, ds.X, ds.Y) + Vector3.up * 0.02f,
                                                Quaternion.identity, new Vector3(s, 1f, s));
                                        Graphics.DrawMesh(_den, m, _mDen, 0, cam, 0, null, false, false);
                                        Draws++;
                                }
                        }
                        // Without resident views, dens are still drawn but no rings are.
                        if (views == null) return;
                        for (int i = 0; i < views.Count; i++)
                        {
                                ResidentView rv = views[i];
                                Sim s2 = rv != null && rv.R != null ? rv.R.Sim : null;
                                WebLife wl = s2 != null && s2.Wilds != null ? s2.Wilds.Web : null;
                                if (wl == null || !s2.Alive) continue;
                                // Huddling needs act 22 with the round not past ActEnd. Heard
                                // needs no huddling, an alarm fewer than 9 ticks ago and an Alarm
                                // above 40.
                                bool huddling = wl.Act == 22 && v.Round <= wl.ActEnd;
                                bool heard = !huddling && wl.AlarmTick >= 0 && v.Tick - wl.AlarmTick < 9 && wl.Alarm > 40;
                                if (!huddling && !heard) continue;
                                // Phase repeats every ALARM_S and is offset 0.17 per index so
                                // neighbours pulse apart. For example, _t 2.1 at index 0 gives
                                // 0.5; huddling rings grow 0.6 to 3.0 and heard rings 0.5 to 1.1.
                                float ph = (_t / ALARM_S + i * .17f) % 1f;
                                float sc = huddling ? 0.6f + 2.4f * ph : 0.5f + 0.6f * ph;
                                Matrix4x4 m = Matrix4x4.TRS(rv.Pos + Vector3.up * 0.05f,
                                        Quaternion.identity, new Vector3(sc, 1f, sc));
                                Graphics.DrawMesh(_ring, m, huddling ? _mAlarm : _mHeard, 0, cam, 0, null, false, false);
                                Draws++;
                        }
                }

                /// A free slot, or the slot already carrying this id.
                private int Slot(int id)
                {
                        // A slot already holding the id wins even if it lies after a free one,
                        // because free is returned only once the scan finds no match.
                        int free = -1;
                        for (int i = 0; i < MAX; i++)
                        {
                                if (_id[i] == id) return i;
                                if (free < 0 && _id[i] < 0 && !_live[i]) free = i;
                        }
                        return free;
                }

                /// <summary>
                /// Vertices are not shared: each triangle gets its own face normal, every vertex is
                /// white, and indices run 0..n-1. Vertices left over past a multiple of three keep
                /// a zero normal.
                /// </summary>
                private static Mesh Build(string name, List<Vector3> tris)
                {
                        var ms = new Mesh { name = name };
                        Vector3[] v = tris.ToArray();
                        Vector3[] n = new Vector3[v.Length];
                        Color32[] c = new Color32[v.Length];
                        int[] idx = new int[v.Length];
                        for (int i = 0; i + 2 < v.Length; i += 3)
                        {
                                Vector3 nn = Vector3.Cross(v[i + 1] - v[i], v[i + 2] - v[i]).normalized;
                                n[i] = n[i + 1] = n[i + 2] = nn;
                        }
                        for (int i = 0; i < v.Length; i++) { c[i] = new Color32(255, 255, 255, 255); idx[i] = i; }
                        ms.vertices = v; ms.normals = n; ms.colors32 = c;
                        ms.SetIndices(idx, MeshTopology.Triangles, 0);
                        ms.RecalculateBounds();
                        return ms;
                }

                /// <summary>
                /// Six tips at ±lx, ±ly and ±lz around c form eight faces. The top fan adds a then
                /// b and the bottom adds b then a, so both halves wind the same way outward.
                /// </summary>
                private static void Octa(List<Vector3> t, Vector3 c, float lx, float ly, float lz)
                {
                        Vector3 front = c + new Vector3(0f, 0f, lz), back = c - new Vector3(0f, 0f, lz);
                        Vector3 top = c + new Vector3(0f, ly, 0f), bot = c - new Vector3(0f, ly, 0f);
                        Vector3 left = c + new Vector3(lx, 0f, 0f), right = c - new Vector3(lx, 0f, 0f);
                        Vector3[] ring = { front, left, back, right };
                        for (int i = 0; i < 4; i++)
                        {
                                Vector3 a = ring[i], b = ring[(i + 1) % 4];
                                t.Add(top); t.Add(a); t.Add(b);
                                t.Add(bot); t.Add(b); t.Add(a);
                        }
                }

                /// A long body, a head, two ears, four low legs and a tail,
                /// all built from octahedra.
                private static Mesh Prowler()
                {
                        var t = new List<Vector3>();
                        Octa(t, new Vector3(0f, .05f, 0f), .22f, .18f, .55f);
                        Octa(t, new Vector3(0f, .16f, .58f), .14f, MOTE_H, .2f);
                        Octa(t, new Vector3(.08f, PROWLER_H, .52f), .03f, .1f, .03f);
                        Octa(t, new Vector3(-.08f, PROWLER_H, .52f), .03f, .1f, .03f);
                        // Bit 0 of i picks the side (x ±0.14) and bit 1 picks front or back (z
                        // ±0.32).
                        for (int i = 0; i < 4; i++)
                                Octa(t, new Vector3((i & 1) == 0 ? .14f : -.14f, -.2f, (i & 2) == 0 ? .32f : -.32f),
                                        .04f, .14f, .04f);
                        Octa(t, new Vector3(0f, .1f, -.7f), .03f, .03f, .22f);
                        return Build("web-prowler", t);
                }

                private static Mesh Gem(float w, float h)
                {
                        var t = new List<Vector3>();
                        Octa(t, Vector3.zero, w, h, w);
                        return Build("web-gem", t);
                }

                /// <summary>
                /// A flat ring in the xz plane at y = 0, made of seg quads of two triangles each
                /// between radius ri and ro.
                /// </summary>
                private static Mesh Ring(float ro, float ri, int seg, string name)
                {
                        var t = new List<Vector3>();
                        for (int i = 0; i < seg; i++)
                        {
                                float a0 = i * Mathf.PI * 2f / seg;
                                float a1 = (i + 1) * Mathf.PI * 2f / seg;
                                Vector3 o0 = new Vector3(Mathf.Cos(a0) * ro, 0f, Mathf.Sin(a0) * ro);
                                Vector3 o1 = new Vector3(Mathf.Cos(a1) * ro, 0f, Mathf.Sin(a1) * ro);
                                Vector3 i0 = new Vector3(Mathf.Cos(a0) * ri, 0f, Mathf.Sin(a0) * ri);
                                Vector3 i1 = new Vector3(Mathf.Cos(a1) * ri, 0f, Mathf.Sin(a1) * ri);
                                t.Add(o0); t.Add(i0); t.Add(o1);
                                t.Add(o1); t.Add(i0); t.Add(i1);
                        }
                        return Build(name, t);
                }

                /// <summary>
                /// Destroys every mesh and material registered in _owned.
                /// </summary>
                public void Dispose()
                {
                        foreach (Object o in _owned) ThreeToUnity.Kill(o);
                        _owned.Clear();
                }
        }
}
