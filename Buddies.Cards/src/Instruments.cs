/*
 * Draws animated instrument panels for a creature's card from a Dossier and returns a caption
 * string for each. Draw fills the panel with a translucent backdrop, then picks a scene method by
 * key; each scene reads live values from the Dossier, paints through the Gfx calls, and builds its
 * caption from the same values. The static tables place, colour and link lobes by id for the Holo,
 * Cortex and Plan scenes. Plan stores its derived colours on the HomePlan's Tag, so the first draw
 * under a palette builds them and later draws reuse them. Hsl and H are shared helpers: H gives a
 * repeatable per-index hash for stable scatter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Body;
using G = Buddies.UI.Gfx;
using UColor = UnityEngine.Color;
using UVec = UnityEngine.Vector2;
using Vec3 = UnityEngine.Vector3;
using Palette = Buddies.UI.Palette;
using ArchiveTheme = Buddies.UI.ArchiveTheme;
namespace Buddies.Cards {
    public static class Instruments {
        // Height as a fraction of width, per instrument.
        public static readonly Dictionary<string, float> Height = new Dictionary<string, float> {
            {"holo", 43f/56f},{"mindholo", 43f/56f},{"cortex", 11f/13f},
            {"body", 43f/56f},{"energy", 17f/48f},{"immune", 0.375f},{"rhythm", 0.620f},{"orbit", 0.560f},{"learn", 0.340f},{"plan", 0.86f}
        };
        /// <summary>
        /// 3D centre of each lobe in roughly unit space, fed through Holo's projection. A lobe
        /// whose id is missing here is drawn at the origin.
        /// </summary>
        static readonly Dictionary<string, Vec3> LOBE3D = new Dictionary<string, Vec3> {
            {"stimulus",new Vec3(-.55f,.55f,-.15f)},{"drive",new Vec3(-.82f,.10f,.16f)},{"perception",new Vec3(.82f,.15f,-.10f)},
            {"noun",new Vec3(.55f,.55f,-.15f)},{"verb",new Vec3(.38f,-.55f,-.25f)},{"attention",new Vec3(-.38f,-.55f,-.25f)},
            {"self",new Vec3(-.30f,.32f,-.72f)},{"social",new Vec3(.30f,.32f,-.72f)},{"episodic",new Vec3(0f,.62f,-.55f)},
            {"novelty",new Vec3(0f,-.66f,-.45f)},{"concept",new Vec3(0f,0f,.12f)},{"general",new Vec3(0f,.30f,.55f)},{"decision",new Vec3(0f,-.26f,.86f)}
        };
        /// <summary>
        /// Hue in degrees per lobe id. Holo and Cortex fall back to 190 for unknown ids.
        /// </summary>
        static readonly Dictionary<string, int> LOBE_HUE = new Dictionary<string, int> {
            {"stimulus",190},{"drive",205},{"perception",186},{"noun",165},{"verb",150},{"attention",210},
            {"self",265},{"social",320},{"episodic",278},{"novelty",60},{"concept",255},{"general",172},{"decision",45}
        };
        /// <summary>
        /// Directed links drawn in Holo as source and target pairs. The source lobe's hue colours
        /// the line and its pulse, and the source name's length offsets the pulse timing.
        /// </summary>
        static readonly string[][] FLOW = {
            new[]{"perception","concept"},new[]{"noun","concept"},new[]{"drive","concept"},new[]{"stimulus","concept"},new[]{"verb","concept"},
            new[]{"self","concept"},new[]{"episodic","concept"},new[]{"concept","decision"},new[]{"general","decision"}
        };

        // ---- THE HOME PLAN: the organism's own idea of where it lives, presented as a blueprint.
        // Colours are derived from the same palette the rest of the card uses, and cached on the
        // plan until the palette changes.
        sealed class PlanCols { public Palette For; public UColor Body, Own, Wire, Floor, Rafter, BedPad, BedPillow, WinOn, WinGlow; public UColor[] Item; }

        // How saturated an item should look, by its kind.
        static float PlanSat(int kind) { switch (kind) { case 15: return .16f; case 14: return .55f; default: return .78f; } }

        /// <summary>
        /// Blends RGB linearly from a to b by t and replaces alpha outright, so with t = .34 the
        /// result sits about a third of the way toward b.
        /// </summary>
        static UColor PlanMix(UColor a, UColor b, float t, float al)
        { return new UColor(a.r+(b.r-a.r)*t, a.g+(b.g-a.g)*t, a.b+(b.b-a.b)*t, al); }

        /// <summary>
        /// Returns the cached colours only if they were built for this exact palette instance,
        /// compared by reference. Swapping in a new Palette object rebuilds them even if its values
        /// are equal.
        /// </summary>
        static PlanCols PlanColsOf(HomePlan h, Palette P)
        {
            // The cast yields null when Tag holds nothing or holds another type, so either case
            // falls through to a rebuild.
            var c = h.Tag as PlanCols; if (c != null && ReferenceEquals(c.For, P)) return c;
            // The plan's own hue at moderate saturation, blended into the ink for the walls and
            // rafters.
            var ink = Hsl(h.Hue, .6f, .58f);
            // Floor alpha is doubled once the plan is roofed (.24 against .12), so a roofed plot
            // reads as a solid base.
            c = new PlanCols {
                For = P,
                Body = PlanMix(P.Ink, ink, .34f, 1f),
                Own = Hsl(h.Hue, .8f, .6f),
                Wire = P.Teal,
                Floor = Hsl(h.Hue, .45f, h.Roofed ? .42f : .30f, h.Roofed ? .24f : .12f),
                Rafter = PlanMix(P.Ink, ink, .5f, .2f),
                BedPad = Hsl(212, .3f, .36f, .85f),
                BedPillow = Hsl(212, .3f, .52f, .9f),
                WinOn = Hsl(190, .85f, .58f), WinGlow = new UColor(.3f,.85f,.95f,.3f),
                Item = new UColor[h.ItemN]
            };
            // Item colours are indexed like the plan's item arrays, so Plan can look them up by
            // the same i.
            for (int i = 0; i < h.ItemN; i++) c.Item[i] = Hsl(h.IHue[i], PlanSat(h.IKind[i]), .6f);
            // Stores the new colours on the plan so later frames skip the rebuild.
            h.Tag = c;
            return c;
        }

        // A dashed segment: the wall it hasn't got yet.
        static void PlanDash(UVec a, UVec b, UColor c, float w, int n, float t, float ph)
        {
            // Each of the n dashes fills the middle of its 1/n slice, from .12 to .78, which
            // leaves gaps between them.
            for (int i = 0; i < n; i++)
            {
                // Alpha swings between .10 and 1.0 of c.a. The phase shifts by .5 per dash, so the
                // brightness appears to travel along the segment.
                float al = c.a * (.55f + .45f * Mathf.Sin(t * 2.4f - (ph + i) * .5f));
                G.Line(UVec.Lerp(a, b, (i + .12f) / n), UVec.Lerp(a, b, (i + .78f) / n), new UColor(c.r, c.g, c.b, al), w);
            }
        }

        /// <summary>
        /// Draws the home plan centred on its footprint. Everything is laid out in plan units times
        /// one scale, and the plan's origin is mapped to cArea. Returns an empty caption when there
        /// is no dossier or the plan is empty.
        /// </summary>
        static string Plan(Rect r, float t, Dossier d, float s)
        {
            var h = d != null ? d.Plan() : null;
            if (h == null || !h.Has) return "";
            var P = ArchiveTheme.P;
            var cols = PlanColsOf(h, P);

            // A strip of 24*s is kept free at the bottom for the caption, plus an 8*s margin.
            float strip = 24f * s;
            float availH = r.height - strip - 8f * s;
            float availW = r.width - 16f * s;
            float w = (float)h.Rw;
            float cap = 0.924f * w;
            // Fits the footprint in both directions. For Rw = 10 in a 300 by 200 rect at s = 1:
            // cap = 9.24, availH = 168, availW = 284, scale = min(168/20.68, 284/19.88) =
            // min(8.12, 14.29) = 8.12.
            float scale = Mathf.Min(availH / (cap + 0.5f + cap + 1.7f), availW / (2f * (cap + 0.7f)));
            // The footprint reaches cap+0.5 below centre and cap+1.7 above it; the x half-width is
            // cap+0.7. Centre on the footprint, not the rect.
            var cArea = new UVec(r.center.x, r.y + 6f * s + (cap + 0.5f) * scale + (availH - ((cap + 0.5f) + (cap + 1.7f)) * scale) * .5f);
            // A 0..1 twinkle that drives the alpha of the door rings while the door is unset.
            float tw = 0.5f + 0.5f * Mathf.Sin(t * 2.1f);

            // ---- the plot
            float plotR = w * scale;
            // Drawn with radius plotR/2 and width plotR, starting at pi/8, over a full turn in 8
            // steps.
            G.Arc(cArea, plotR * 0.5f, 0.3926991f, 0.3926991f + 3.1415927f*2f, cols.Floor, plotR, 8);

            // Rafters run from the centre out to the eight vertices VX/VY, so the plan needs at
            // least eight vertices.
            if (h.Roofed)
            {
                // her rafters
                for (int i = 0; i < 8; i++) G.Line(cArea, cArea + new UVec((float)h.VX[i], (float)h.VY[i]) * scale, cols.Rafter, 1.2f*s);
            }

            // ---- her bed
            float bedW = (float)h.BedW * scale, bedH = (float)h.BedH * scale;
            // Bed position and size are in plan units about the centre, so the half-width and
            // half-height are subtracted to get the top-left corner.
            var bedR = new Rect(cArea.x + (float)(h.BedX - h.BedW * .5f) * scale,
                                cArea.y + (float)(h.BedY - h.BedH * .5f) * scale, bedW, bedH);
            // The pillow is a band across the top 22% of the bed, inset by 8%, drawn over the pad.
            G.Rect(bedR, cols.BedPad);
            G.Rect(new Rect(bedR.x + bedR.width*.08f, bedR.y + bedR.height*.08f, bedR.width*.84f, bedR.height*.22f), cols.BedPillow);

            // ---- the places other than the bed, each a pinned dot; a gold ring marks honoured ones.
            var dim = new UColor(P.Dim.r, P.Dim.g, P.Dim.b, .4f);
            // Bed slots are skipped because the bed is already drawn as a rectangle.
            var gold = new UColor(P.Gold.r, P.Gold.g, P.Gold.b, .22f);
            // The dot keeps a minimum of 1.6*s so it stays visible when scale is small.
            for (int i = 0; i < h.SlotN; i++) if (!h.SBed[i])
            {
                var p = cArea + new UVec((float)h.SX[i], (float)h.SY[i]) * scale;
                G.Disc(p, Mathf.Max(1.6f*s, scale * .08f), dim, 8);
                // The honour ring is drawn after the dot and is wider, so it surrounds it.
                if (h.SHonour[i]) G.Ring(p, Mathf.Max(5f*s, scale*.30f), gold, 1f*s, 12);
            }

            // ---- her walls, and the main door
            float wt = Mathf.Max(3f*s, scale * 0.3f);
            var lineC = new UColor(cols.Wire.r, cols.Wire.g, cols.Wire.b, .55f);
            // Each side i runs from vertex i to vertex j; the modulo wraps side 7 back to vertex
            // 0. A solid wall uses its own A/B endpoints, while an open side is dashed between the
            // vertices, with a phase offset of i*6 so neighbouring sides pulse out of step.
            for (int i = 1; i < 8; i++)
            {
                int j = (i + 1) % 8;
                if (h.Solid[i]) G.Line(cArea + new UVec((float)h.AX[i], (float)h.AY[i]) * scale, cArea + new UVec((float)h.BX[i], (float)h.BY[i]) * scale, cols.Body, wt);
                else PlanDash(cArea + new UVec((float)h.VX[i], (float)h.VY[i]) * scale, cArea + new UVec((float)h.VX[j], (float)h.VY[j]) * scale, lineC, 1.5f * s, 6, t, i * 6f);
            }
            // The door spans x from -hw to +hw at height DoorY in plan units.
            float dy = (float)h.DoorY, hw = (float)h.DoorHalf;
            // Door markers have a floor of 3.5*s so they stay visible when scale is small.
            float dot = Mathf.Max(3.5f * s, scale * 0.3f);
            var doorC = new UColor(cols.Wire.r, cols.Wire.g, cols.Wire.b, .35f + .25f * tw);
            // sgn takes only -1 and +1, one pass for each door post.
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                var p = cArea + new UVec(sgn * hw, dy) * scale;
                // A set door gets solid squares in the plan's own colour; an unset one gets
                // twinkling rings.
                if (h.DoorSet) G.Rect(new Rect(p.x - dot*.5f, p.y - dot*.5f, dot, dot), cols.Own);
                else G.Ring(p, dot * .55f, doorC, 1.3f * s, 8);
            }
            // The sill line between the posts is brighter once the door is set (.28 against .12).
            G.Line(cArea + new UVec(-hw, dy) * scale, cArea + new UVec(hw, dy) * scale,
                   new UColor(cols.Own.r, cols.Own.g, cols.Own.b, h.DoorSet ? .28f : .12f), 1.2f*s);
            var arrow = new UColor(P.Teal.r, P.Teal.g, P.Teal.b, .7f);
            // The apex sits one plan unit below the door line. Screen y grows downward, so both
            // strokes go down and out, and the chevron points up at the door.
            var ap = cArea + new UVec(0, dy + 1f) * scale;
            G.Line(ap, ap + new UVec(-0.34f, 0.34f)*scale, arrow, 1.6f*s);
            G.Line(ap, ap + new UVec( 0.34f, 0.34f)*scale, arrow, 1.6f*s);

            // ---- her window: glowing once it is set, dashed until then.
            var a = cArea + new UVec((float)h.WinAX, (float)h.WinAY) * scale;
            var b = cArea + new UVec((float)h.WinBX, (float)h.WinBY) * scale;
            // The glow is drawn first at double width so the bright core lies on top of it.
            if (h.WinSet) { G.Line(a,b,cols.WinGlow, 6f*s); G.Line(a,b,cols.WinOn, 3f*s); }
            else PlanDash(a, b, lineC, 1.5f*s, 3, t, h.WinSeg * 6f);

            // ---- the items she has been told about: an honour ring, their own colour, and a ring
            // showing who placed them.
            float ir = Mathf.Max(3.6f*s, scale*0.27f);
            var honC = new UColor(P.Gold.r, P.Gold.g, P.Gold.b, .4f);
            var edge = new UColor(P.Deep.r, P.Deep.g, P.Deep.b, .9f);
            // Draw order per item: honour ring at twice the radius, a dark edge disc 1.3*s larger,
            // the item colour, then the placer ring.
            for (int i = 0; i < h.ItemN; i++)
            {
                var p = cArea + new UVec((float)h.IX[i], (float)h.IY[i]) * scale;
                if (h.IHonour[i]) G.Ring(p, ir*2f, honC, 1.1f*s, 12);
                G.Disc(p, ir + 1.3f*s, edge, 12);
                G.Disc(p, ir, cols.Item[i], 12);
                // IBy 1 gives a gold ring and 2 a teal ring; any other value gets no placer ring.
                if (h.IBy[i] == 1) G.Ring(p, ir*1.55f, P.Gold, 1.5f*s, 12);
                if (h.IBy[i] == 2) G.Ring(p, ir*1.55f, P.Teal, 1.5f*s, 12);
            }

            // The caption comes from the plan itself, not from the drawing.
            return h.Caption;
        }

        // ---- helpers
        static UColor Hsl(float h, float s, float l, float a = 1f) {
            // Wraps any hue, negative included, into 0..1: -30 gives ((-30 % 360) + 360) % 360 =
            // 330, then 330/360 = 0.917.
            h = ((h % 360f) + 360f) % 360f / 360f;
            // This is the standard HSL-to-RGB conversion. For l = .58 and s = .6: q = .58 + .6 -
            // .348 = .832, p = 1.16 - .832 = .328.
            float q = l < .5f ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            Func<float,float> f = t => { if(t<0)t++;if(t>1)t--; return t<1/6f?p+(q-p)*6*t:t<.5f?q:t<2/3f?p+(q-p)*(2/3f-t)*6:p; };
            return new UColor(f(h + 1/3f), f(h), f(h - 1/3f), a);
        }
        /// <summary>
        /// Mixes index and salt with multiplies and xor-shifts in wrapping unsigned arithmetic. It
        /// keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and is the same
        /// for the same inputs every frame.
        /// </summary>
        static float H(int i, int salt) { uint x = (uint)(i * 747796405 + salt * 2891336453L); x = (x ^ (x >> 16)) * 0x7feb352d; return (((x ^ (x >> 15)) & 0xffffff)) / 16777216f; }

        // ---- scenes
        public static string Draw(string key, Rect r, float t, Dossier d, float s) {
            // The backdrop is drawn before the switch, so any key without a case still shows it
            // and returns an empty caption.
            var P = ArchiveTheme.P;
            G.Rect(r, new UColor(P.Deep.r, P.Deep.g, P.Deep.b, .85f));
            switch (key) {
                case "holo":    return Holo(r, t, d, s);
                case "cortex":  return Cortex(r, t, d, s);
                case "body":    return Body(r, t, d, s);
                case "energy":  return Energy(r, t, d, s);
                case "rhythm":  return Rhythm(r, t, d, s);
                case "orbit":   return Orbit(r, t, d, s);
                case "learn":   return Learn(r, t, d, s);
                case "plan":    return Plan(r, t, d, s);
            }
            return "";
        }

        /// <summary>
        /// Draws a turning point cloud of neurons grouped by lobe, with flow lines between lobe
        /// centres. Needs both Brain and Neurons, and Neurons must hold at least Offset + Size
        /// entries for every lobe.
        /// </summary>
        static string Holo(Rect r, float t, Dossier d, float s) {
            var P = ArchiveTheme.P;
            var brain = d.Sim.Brain; var n = d.Sim.Neurons;
            if (brain == null || n == null) return "SIGNAL LOST";
            var c = r.center; float R = Mathf.Min(r.width, r.height) * 0.40f;
            // Yaw turns at 0.264 rad per second of t; pitch is a fixed tilt.
            float yaw = t * 0.12f * 2.2f, pitch = -0.28f;
            // 3D brain as a point cloud, slowly turning
            Func<Vec3, Vec3> proj = v => {
                // Rotates about y by yaw, then about x by pitch, and divides by 2.6 + z for
                // perspective. Screen y is flipped, and the rotated z is returned so callers can
                // sort and size by depth.
                float cy = Mathf.Cos(yaw), sy = Mathf.Sin(yaw), cp = Mathf.Cos(pitch), sp = Mathf.Sin(pitch);
                var vv = new Vec3(v.x*cy + v.z*sy, v.y, -v.x*sy + v.z*cy);
                var q = new Vec3(vv.x, vv.y*cp - vv.z*sp, vv.y*sp + vv.z*cp);
                float z = 2.6f/(2.6f + q.z);                       // perspective
                return new Vec3(c.x + q.x * R * z, c.y - q.y * R * z, q.z);
            };
            // field rings
            for (int i = 0; i < 3; i++) G.Ring(c, R * (1.05f + i * 0.08f), new UColor(P.Scene.r,P.Scene.g,P.Scene.b,0.12f - i*0.03f), 1.2f*s, 48);
            // The sweep angle wraps at a full turn so it stays small as t grows.
            float sweep = t * 0.6f % (Mathf.PI*2);
            G.Arc(c, R*1.13f, sweep, sweep + 0.6f, new UColor(P.Scene.r,P.Scene.g,P.Scene.b,0.35f), 2f*s, 16);
            // connectome flow lines between lobe centres
            foreach (var fn in FLOW) {
                // A flow pair naming a lobe absent from LOBE3D or LOBE_HUE would throw here, since
                // these lookups are not guarded.
                UVec a = proj(LOBE3D[fn[0]]); UVec b = proj(LOBE3D[fn[1]]);
                G.Line(a, b, Hsl(LOBE_HUE[fn[0]], .8f, .6f, .22f), 1.4f*s);
                // signal pulse travelling the line
                float pu = (t * 0.35f + fn[0].Length*0.13f) % 1f;
                G.Glow(UVec.Lerp(a, b, pu), 2.2f*s, Hsl(LOBE_HUE[fn[0]], .9f, .72f, .9f));
            }
            // cells
            int total = 0; foreach (var L in brain.Lobes) total += L.Size;
            // Caps the cloud at about 700 points: 2100 cells gives a stride of 3, and anything
            // under 1400 gives 1.
            int stride = Mathf.Max(1, total / 700);
            var pts = new List<UVec>(); var cols = new List<UColor>(); var rd = new List<float>();
            var zs = new List<float>();
            int lit = 0;
            foreach (var L in brain.Lobes) {
                var lc = LOBE3D.ContainsKey(L.Id) ? LOBE3D[L.Id] : Vec3.zero;
                int hue = LOBE_HUE.ContainsKey(L.Id) ? LOBE_HUE[L.Id] : 190;
                float rad = 0.10f + Mathf.Sqrt(L.Size) * 0.012f;
                // Activity bytes map to a01 in 0..1, which raises lightness, alpha and dot size.
                for (int i = 0; i < L.Size; i += stride) {
                    float a01 = n[L.Offset + i] / 255f;
                    if (a01 > 12f / 255f) lit++;
                    float u = (i + 0.5f) / L.Size;
                    // A golden-angle spiral with y = 2u-1 and radius sqrt(1-y²) spreads points
                    // evenly over a sphere. The hashed sqrt factor then pulls each one inward,
                    // which fills the volume and stays fixed per cell across frames.
                    float fib = i * 2.39996f;
                    // spread over a sphere around the lobe centre
                    float cap = Mathf.Pow(H(i, L.Offset), 0.5f) * rad;
                    var off = new Vec3(Mathf.Cos(fib) * Mathf.Sqrt(1 - (2*u-1)*(2*u-1)), 2*u-1, Mathf.Sin(fib) * Mathf.Sqrt(1 - (2*u-1)*(2*u-1))) * cap;
                    var pp = proj(lc + off);
                    float pulse = 0.75f + 0.25f * Mathf.Sin(t*3f + i*0.7f);
                    pts.Add(pp); zs.Add(pp.z);
                    cols.Add(Hsl(hue, .85f, 0.5f + 0.3f*a01, (0.5f + 0.5f*a01) * pulse));
                    rd.Add((1.5f + 2.4f*a01) * s * (1.25f - pp.z*0.25f));  // depth-sized
                }
            }
            // back-to-front so near cells pool over far ones
            var order = new int[pts.Count]; for(int i=0;i<order.Length;i++)order[i]=i;
            // Sorts by descending depth. Larger z is farther, since the perspective factor
            // shrinks, so far cells are drawn first and near ones cover them.
            Array.Sort(order, (a,b)=>zs[b].CompareTo(zs[a]));
            var P2 = new UVec[order.Length]; var C2 = new UColor[order.Length]; var R2 = new float[order.Length];
            for(int i=0;i<order.Length;i++){P2[i]=pts[order[i]];C2[i]=cols[order[i]];R2[i]=rd[order[i]];}
            G.Dots(P2, C2, R2, P2.Length);
            // Falls back to "rest" when there is no action name.
            return "STASIS - " + brain.NeuronCount + " CELLS   > " + (d.BA.ActionName ?? "rest");
        }

        /// <summary>
        /// Lays lobes out four per row, and each lobe's cells in its own grid. For 13 lobes, rows =
        /// ceil(13/4) = 4.
        /// </summary>
        static string Cortex(Rect r, float t, Dossier d, float s) {
            var lobes = d.BA.Lobes; if (lobes == null) return "";
            int cols = 4, rows = Mathf.CeilToInt(lobes.Count / (float)cols);
            float ccw = r.width / cols, crh = r.height / rows;
            float sweep = t * 0.12f % 1f;
            for (int i = 0; i < lobes.Count; i++) {
                var L = lobes[i];
                var cell = new Rect(r.x + (i % cols) * ccw + 4*s, r.y + (i / cols) * crh + 4*s, ccw - 8*s, crh - 8*s);
                // Null ids are swapped for "" because Dictionary.ContainsKey throws on a null key.
                int hue = LOBE_HUE.ContainsKey(L.Id ?? "") ? LOBE_HUE[L.Id] : 190;
                // each cell is drawn at the size the lobe has settled to - the grid is the shape
                int gw = Mathf.Max(1, L.W > 0 ? L.W : Mathf.CeilToInt(Mathf.Sqrt(L.Size)));
                int gh = Mathf.Max(1, Mathf.CeilToInt(L.Size / (float)gw));
                // The top 10*s of each cell is left for the activity wick.
                float cell_ = Mathf.Min(cell.width / gw, (cell.height - 10*s) / gh);
                // Stops at whichever is shorter, Size or the Cells array, and draws nothing when
                // Cells is null.
                for (int k = 0; k < L.Size && L.Cells != null && k < L.Cells.Length; k++) {
                    float a = (float)(L.Cells[k] / 255.0);
                    float px = cell.x + (k % gw) * cell_, py = cell.y + 10*s + (k / gw) * cell_;
                    // A vertical beam crosses the whole panel about every 8.3 seconds. Cells
                    // within 4% of its x position get 0.25 more lightness.
                    float beam = Mathf.Abs((px - r.x)/r.width - sweep) < 0.04f ? 0.25f : 0f;
                    G.Rect(new Rect(px, py, cell_*0.78f, cell_*0.78f),
                           Hsl(hue, .85f, 0.18f + a * 0.45f + beam, 0.9f));
                }
                // lobe activity wick
                G.Rect(new Rect(cell.x, cell.y + 2*s, cell.width * Mathf.Clamp01(L.Active / (float)Mathf.Max(1,L.Size)), 3*s), Hsl(hue, .9f, 0.6f, 1f));
            }
            return "13 LOBES - EACH CELL AT ITS FROZEN LEVEL";
        }

        /// <summary>
        /// Draws a body diagram from chemistry and the M31 and M36 readings. When M36 is null,
        /// organ defaults to 1 and awake to true; when M31 is null, reserve and capacity read as 0.
        /// </summary>
        static string Body(Rect r, float t, Dossier d, float s) {
            var P = ArchiveTheme.P;
            var c = r.center; float R = Mathf.Min(r.width, r.height) * 0.36f;
            double oxy = d.Chem(5)/255.0;
            float organ = d.BA.M36 != null ? (float)d.BA.M36.Organ : 1f;
            bool awake = d.BA.M36 == null || d.BA.M36.Awake;
            // outer rim = metabolism
            var rimC = Hsl(Mathf.Lerp(40, 200, (float)oxy), .8f, .55f);
            G.Ring(c, R, new UColor(rimC.r, rimC.g, rimC.b, .35f), 3*s, 56);
            int ticks = 26;
            for (int i = 0; i < ticks; i++) {
                // The ticks orbit faster as organ rises and are stretched 1.18 times vertically
                // into an ellipse.
                float a = i / (float)ticks * Mathf.PI*2 + t*0.05f * organ * 6f;
                G.Glow(c + new UVec(Mathf.Cos(a)*R, Mathf.Sin(a)*R*1.18f), 2.2f*s, rimC);
            }
            // spine: a line running down the centre, lit by sampled cell activity
            var n = d.Sim.Neurons;
            UVec top = c + new UVec(0, -R*0.95f), bot = c + new UVec(0, R*0.95f);
            G.Line(top, bot, new UColor(P.Teal.r, P.Teal.g, P.Teal.b, .35f), 2f*s);
            const int segs = 42;
            for (int i = 0; i < segs && n != null; i++) {
                // Samples Neurons evenly into 42 points. The long product keeps i * Length from
                // overflowing int on large arrays.
                float a = n[(int)((long)i * n.Length / segs)] / 255f;
                G.Disc(UVec.Lerp(top, bot, i / (float)(segs-1)), (1.2f + 2f*a) * s,
                       Hsl(170, .8f, 0.35f + 0.4f*a, 0.5f + 0.5f*Mathf.Abs(Mathf.Sin(t*2f + i))), 24);
            }
            // mind blob
            float focus = 0f;
            // Focus is the summed Active over the summed Size, across all lobes (tot holds Active
            // and act holds Size).
            if (d.BA.Lobes != null) { int tot=0,act=0; foreach(var L in d.BA.Lobes){tot+=L.Active;act+=L.Size;} focus = act>0 ? tot/(float)act : 0; }
            var hearth = top + new UVec(0, -6*s);
            G.Glow(hearth, (6f + 10f*focus)*s, Hsl(265, .8f, .6f, 0.7f));
            // pools
            float reserve = d.BA.M31 != null ? (float)d.BA.M31.Reserve / 255f : 0;
            float cap = d.BA.M31 != null ? (float)d.BA.M31.Capacity / 255f : 0;
            var pl = new Rect(r.x + 14*s, c.y - R*0.6f, 14*s, R*1.2f);
            G.Rect(pl, new UColor(P.Line.r,P.Line.g,P.Line.b,.6f));
            // The reserve column fills upward from the bottom edge; y grows downward, hence yMax
            // minus the fill height.
            G.Rect(new Rect(pl.x, pl.yMax - pl.height*reserve, pl.width, pl.height*reserve), Hsl(38,.9f,.55f,1));
            // capacity: how much energy the body can hold, pulsing while under load
            float pulse = d.BA.M31 != null && d.BA.M31.Load > 0 ? 0.5f + 0.5f*Mathf.Sin(t*5) : 1f;
            // The arc starts at -0.9 rad and spans 1.8 rad at full capacity. The .05 floor keeps a
            // sliver visible at zero.
            G.Arc(c + new UVec(R*.2f, 0), R*1.25f, -0.9f, -0.9f + 1.8f*Mathf.Max(.05f,cap), Hsl(160, .7f, .6f, 0.7f*pulse), 4*s, 24);
            // organ = two gears
            for (int k = 0; k < 2; k++) {
                var g = c + new UVec((k==0?-1:1) * R*0.42f, R*0.35f);
                G.Ring(g, 9*s, new UColor(P.Dim.r,P.Dim.g,P.Dim.b,.5f), 1.5f*s, 20);
                // Gear hands turn with organ, at 0.4 speed while asleep; k adds one radian so the
                // two gears differ.
                float rot = t*1.3f * organ * (awake?1:0.4f) + k;
                G.Line(g, g + new UVec(Mathf.Cos(rot), Mathf.Sin(rot))*8f*s, P.Gold, 2f*s);
            }
            return (d.BA.M31 != null ? (int)d.BA.M31.Reserve : 0) + "/255 RESERVE  -  " + (awake ? "AWAKE" : "ASLEEP") + " AT THE SEAL";
        }

        static string Energy(Rect r, float t, Dossier d, float s) {
            var P = ArchiveTheme.P;
            // Both readings are scaled from 0..255 to 0..1 for the column fills.
            float gluR = (float)(d.Chem(1)/255.0), atp = (float)(d.Chem(2)/255.0);
            float organ = d.BA.M36 != null ? (float)d.BA.M36.Organ : 1f;
            bool awake = d.BA.M36 == null || d.BA.M36.Awake;
            var bl = new Rect(r.x + 16*s, r.y + 12*s, r.width*0.22f, r.height - 24*s);
            var bl2 = new Rect(r.xMax - 16*s - r.width*0.22f, r.y + 12*s, r.width*0.22f, r.height - 24*s);
            foreach (var b in new[]{bl, bl2}) G.Rect(b, new UColor(P.Line.r,P.Line.g,P.Line.b,.5f));
            G.Rect(new Rect(bl.x, bl.yMax - bl.height*gluR, bl.width, bl.height*gluR), Hsl(36,.95f,.55f,1));
            G.Rect(new Rect(bl2.x, bl2.yMax - bl2.height*atp, bl2.width, bl2.height*atp), Hsl(145,.8f,.5f,1));
            // flow: glucose packets flowing right and becoming energy drops, at the organ's tempo
            int parts = Mathf.Max(2, Mathf.RoundToInt(6f * organ * (awake ? 1f : 0.4f)));
            for (int i = 0; i < parts; i++) {
                // Packets are spaced evenly by i/parts and wrap from the left column to the right
                // one, shifting colour as they go.
                float u = (t*0.4f*organ + i/(float)parts) % 1f;
                var p = Vector2.Lerp(new UVec(bl.xMax, r.center.y), new UVec(bl2.x, r.center.y), u)
                      + new UVec(0, Mathf.Sin(u*6.28f + i)*6f*s);
                G.Glow(p, 3f*s, UColor.Lerp(Hsl(36,.95f,.6f,1), Hsl(145,.8f,.55f,1), u));
            }
            // Casting to int truncates, so the caption can read one below the byte that was
            // scaled.
            return "GLUCOSE " + (int)(gluR*255f) + "  ->  ATP " + (int)(atp*255f) + "   ORGAN " + organ.ToString("0.00") + "x";
        }

        static string Rhythm(Rect r, float t, Dossier d, float s) {
            var P = ArchiveTheme.P;
            var rh = d.BA.M28;
            // The dial sits at 38% of the width, leaving the right side for the bars.
            var c = new UVec(r.x + r.width*0.38f, r.center.y);
            float ring = r.height*0.36f;
            G.Ring(c, ring, new UColor(P.Line.r,P.Line.g,P.Line.b,.8f), 6*s, 56);
            // wake arc in gold
            G.Arc(c, ring, -Mathf.PI/2, Mathf.PI/2, new UColor(P.Gold.r,P.Gold.g,P.Gold.b,.85f), 6*s, 40);
            // The ring and wake arc are drawn before this check, so a missing rhythm still shows
            // an empty dial.
            if (rh == null) return "";
            // Phase 0 points straight up and 0.25 points right; a small sine adds a ±0.02 rad
            // tremble.
            float a = (float)rh.Phase * Mathf.PI*2 - Mathf.PI/2 + Mathf.Sin(t*1.3f)*0.02f;
            var hand = c + new UVec(Mathf.Cos(a), Mathf.Sin(a)) * ring * 0.92f;
            G.Line(c, hand, P.Ink, 2.5f*s);
            G.Glow(hand, 4f*s, P.Gold);
            // pressure bars
            var b1 = new Rect(r.x + r.width*0.7f, r.y + r.height*0.30f, r.width*0.22f, 8*s);
            G.Rect(b1, new UColor(P.Line.r,P.Line.g,P.Line.b,.6f));
            // Wake and Rest are bytes shown as fractions of the bar width.
            G.Rect(new Rect(b1.x, b1.y, b1.width*(float)(rh.Wake/255.0), b1.height), P.Gold);
            var b2 = new Rect(b1.x, b1.y + 22*s, b1.width, b1.height);
            G.Rect(b2, new UColor(P.Line.r,P.Line.g,P.Line.b,.6f));
            G.Rect(new Rect(b2.x, b2.y, b2.width*(float)(rh.Rest/255.0), b2.height), Hsl(220,.8f,.7f,1));
            return (rh.Asleep ? "ASLEEP" : "AWAKE") + " AT THE SEAL  -  " + rh.Days + " DAYS  -  WAKE / REST";
        }

        static string Orbit(Rect r, float t, Dossier d, float s) {
            var P = ArchiveTheme.P;
            var c = r.center;
            // Chem(22) scaled to 0..1 sets the core size, and Plasticity halved and clamped sets
            // the ring.
            float dopa = (float)(d.Chem(22)/255.0);
            float plast = Mathf.Clamp01((float)d.BA.Plasticity / 2f);
            // The core grows from 14*s to 28*s with the reading and breathes by ±6%.
            float coreR = (14f + dopa*14f) * s * (1f + 0.06f*Mathf.Sin(t*2.4f));
            G.Glow(c, coreR, Hsl(145, .85f, .55f, .95f));                      // desire core = dopamine
            float ringR = coreR + (16f + plast*10f)*s*1.6f;                    // mind curiosity = plasticity ring
            for (int i = 0; i < 24; i++) {
                // 24 dashes of 0.14 rad, each at the start of its 0.26 rad slot.
                G.Arc(c, ringR, i/24f*6.283f, i/24f*6.283f + 0.14f,
                      new UColor(P.Teal.r,P.Teal.g,P.Teal.b,.6f), 1.6f*s, 3);
            }
            float wander = t*0.5f;
            G.Glow(c + new UVec(Mathf.Cos(wander), Mathf.Sin(wander)*0.6f)*ringR, 5*s, P.Gold);
            // Plasticity above 1.32 reads WIDE OPEN and above 0.66 reads OPEN; anything lower
            // reads GUARDED.
            return "DESIRE TO LEARN " + (int)(dopa*255f) + "  -  MIND " + (plast>0.66f ? "WIDE OPEN" : plast>0.33f ? "OPEN" : "GUARDED");
        }

        /// <summary>
        /// Draws a 26 by 6 grid with a fraction of its dots lit, plus a tint for the sign of the
        /// reward modulator. Returns an empty caption when M19 is missing.
        /// </summary>
        static string Learn(Rect r, float t, Dossier d, float s) {
            var l = d.BA.M19; if (l == null) return "";
            float frac = Mathf.Clamp01((float)l.LearningFrac);
            // reward cast: green wash when the world pays better than expected, red when worse
            var mod = Mathf.Abs((float)l.Modulator);
            var washC = l.Modulator >= 0 ? Hsl(145, .8f, .5f, 0.10f) : Hsl(355, .8f, .55f, 0.10f);
            // The wash is skipped for a modulator within 0.01 of zero, though the caption still
            // calls zero BETTER.
            if (mod > 0.01f) G.Disc(r.center, r.height*0.9f, washC, 32);
            // the lit grid of know-how
            int W = 26, H = 6, n = W * H;
            // With 156 dots, frac = 0.5 gives 78 lit.
            int lit = Mathf.RoundToInt(frac * n);
            float cw = r.width / (W + 1), chh = r.height / (H + 1);
            for (int i = 0; i < n; i++) {
                // The local H shadows the hash method, hence the qualified call. A dot is lit when
                // its fixed hash times 156 falls below lit, so roughly lit dots light up,
                // scattered but stable. frac = 1 lights all of them, since H is always below 1.
                bool on = Instruments.H(i, 7) * n < lit;
                var p = new UVec(r.x + cw*(1 + i % W), r.y + chh*(1 + i / W));
                G.Disc(p, (on ? 2.6f : 1.4f)*s,
                       on ? Hsl(190, .85f, .6f, 0.7f + 0.3f*Mathf.Sin(t*3f + i)) : new UColor(1,1,1,.12f), 8);
            }
            return Mathf.RoundToInt(frac*100) + "% OF THE CORTEX IS LEARNING  -  REWARD " + (l.Modulator>=0 ? "BETTER" : "WORSE") + " THAN EXPECTED";
        }
    }
}
